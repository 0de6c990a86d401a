/*
 * 替身（stand-in）：不是 Windows 的 user32.dll，只有引导器调用的 MessageBoxW。
 * 把标题和正文（UTF-16 转 UTF-8，换行折成空格）写到 stderr 的一行，返回 IDOK。
 * 构建：cc -shared -fPIC -o <安装根目录>/libuser32.dll.so stubs/user32.c
 */
#include <stdint.h>
#include <stdio.h>

static void put_utf16(const uint16_t *s)
{
    for (; s != NULL && *s != 0; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c == '\r')
            continue;
        if (c == '\n')
            c = ' ';
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *hWnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)hWnd;
    fprintf(stderr, "[MessageBoxW 0x%x] ", type);
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}
