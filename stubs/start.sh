#!/bin/sh
# 启动命令：把引导器和 stubs/ 里的替身（主程序脚本、libuser32.dll.so）摆成一个安装根目录，
# 再从那里运行 BRIDAVEL.Class.Boot，参数原样透传。
# 用法：stubs/start.sh <安装根目录> [启动参数…]
# 未设 BRIDAVEL_FEED 时指向 http://127.0.0.1:8899（本机 feed），绝不使用内置源。
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=${1:?usage: stubs/start.sh ROOT [ARGS...]}
shift
mkdir -p "$root"
dotnet build "$here/../src/BRIDAVEL.Class.Boot.csproj" -c Release -o "$root" -v q -nologo >&2
cp "$here/BRIDAVEL.Class.Desktop.exe" "$root/"
cc -shared -fPIC -o "$root/libuser32.dll.so" "$here/user32.c"
BRIDAVEL_FEED=${BRIDAVEL_FEED:-http://127.0.0.1:8899} exec "$root/BRIDAVEL.Class.Boot" "$@"
