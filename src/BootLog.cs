using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BRIDAVEL.Class.Boot;

/// <summary>
/// 更新引导的诊断日志：写到 <c>update\boot.log</c>，每次启动追加
/// 一行带时间戳和进程 ID 的记录。学校机器没有开发者，更新踩了坑
/// （更新器没起来、payload 没取到、覆盖失败）没有这份日志就永远
/// 不知道发生了什么——只能再发一个新包赌它被执行。
///
/// 设计约束：
/// 1. 日志写入本身绝不能阻断启动，整个类的所有操作都吞掉异常；
/// 2. 日志只有本引导器（进程内单例上下文）写，不存在与主程序的并发问题；
/// 3. 大小上限 256KB 超出时整文件清零重建——学生机磁盘、时间都有限，
///    审计场景只需要最近几次启动的记录。
/// </summary>
internal static class BootLog
{
    private const long MaxBytes = 262144L; // 256KB

    /// <summary>
    /// 追加一行日志。目录不存在时创建；任何异常都只忽略。
    /// </summary>
    public static void Write(string updateDir, string message)
    {
        try
        {
            Directory.CreateDirectory(updateDir);
            var path = Path.Combine(updateDir, "boot.log");

            // 超过上限就截断重置，避免无限增长。用 FileInfo 判断而不是
            // 先读出来再追加，避免在大文件上做无谓 IO。
            try
            {
                var info = new FileInfo(path);
                if (info.Exists && info.Length > MaxBytes)
                {
                    // 直接删掉，下一次 AppendAllText 会新建文件
                    info.Delete();
                }
            }
            catch
            {
                // 访问不到 FileInfo 不影响后续追加
            }

            var line = string.Format(
                "[{0:yyyy-MM-dd HH:mm:ss.fff}] pid={1} {2}{3}",
                DateTime.Now,
                Process.GetCurrentProcess().Id,
                message,
                Environment.NewLine);
            File.AppendAllText(path, line, Encoding.UTF8);
        }
        catch
        {
            // 日志写失败（磁盘满/权限问题）不影响启动流程
        }
    }
}
