/*
 * Entry point of the boot launcher. It first settles any staged install, then runs the network
 * update, then starts the main program. Without install.pending it sweeps leftover files; with it,
 * the plan is applied only while this process holds a machine-wide mutex. A launcher that can't
 * get the mutex skips both applying and the network update, so two processes never rewrite install
 * files at once. Update failures only reach the boot log, and --update-only stops before the
 * launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BRIDAVEL.Class.Boot;

/// <summary>
/// 安装目录下的更新引导器。
/// 流程：
/// 1. 没有 install.pending 时清理上次更新留下的残留；
/// 2. 存在 install.pending 时，在互斥量保护下把 payload 覆盖到安装根目录；
/// 3. 尝试网络自更新；
/// 4. 除非带 --update-only，拉起主程序并透传启动参数。
/// 设计原则：极简、少依赖、更新失败不阻断启动。
/// </summary>
internal static class Program
{
    private const string DesktopExeName = "BRIDAVEL.Class.Desktop.exe";
    private const string UpdateFolderName = "update";
    private const string ApplyMutexName = @"Global\BRIDAVELClass.Boot.Apply";
    /// <summary>
    /// Win32 MessageBox style flags, combined at the call sites into an error icon with a single OK
    /// button.
    /// </summary>
    private const uint MbIconError = 0x00000010;
    private const uint MbOk = 0x00000000;

    /// <summary>
    /// Set by TryEnterApplyMutex and cleared by ReleaseApplyMutex, both called only from Main.
    /// </summary>
    private static Mutex? _applyMutex;

    [STAThread]
    private static int Main(string[] args)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var updateDir = Path.Combine(baseDir, UpdateFolderName);
        var pendingPath = Path.Combine(updateDir, UpdatePlan.FileName);
        var anotherApplying = false;

        try
        {
            // 上次更新崩溃留下的 .incoming 残留：有 pending 就保留（可能正在被当前这次使用），
            // 没有就一定是垃圾，启动时清掉——学生机磁盘不富裕。
            if (!File.Exists(pendingPath))
                UpdateApplier.SweepResidue(baseDir, updateDir);

            // 应用更新由互斥量护着：同一个 staging 若被两个引导器并发写会污染新版本，
            // 拿不到锁的就直接启动主程序，不参与这次应用。
            if (File.Exists(pendingPath) && TryEnterApplyMutex())
            {
                try
                {
                    // Checked again after getting the mutex. While this process waited, the holder
                    // may have applied the plan and deleted or quarantined the file.
                    if (File.Exists(pendingPath))
                        UpdateApplier.Apply(baseDir, updateDir, pendingPath);
                }
                finally
                {
                    ReleaseApplyMutex();
                }
            }
            else if (File.Exists(pendingPath))
            {
                // Besides the log line, this flag suppresses the network update below.
                anotherApplying = true;
                BootLog.Write(updateDir, "另一个引导器正在应用更新，本次跳过替换直接启动");
            }
        }
        catch (Exception ex)
        {
            // 更新失败不阻断启动
            BootLog.Write(updateDir, "引导流程异常，直接启动：" + ex);
        }

        // The flag matches in any position and ignores case.
        var updateOnly = HasFlag(args, "--update-only");

        // 网络自更新在启动主程序之前同步执行；feed 构建号和本机标记一致
        // 几乎是每次启动的常态，无网络时由 manifest 时间预算和离线标记限住耗时。
        // 另一个引导器正在应用更新时不做：两边同时覆盖安装文件会把新版本弄乱。
        try { if (!anotherApplying) FeedUpdater.TryUpdate(baseDir); }
        catch (Exception ex) { BootLog.Write(updateDir, "网络自更新跳出异常，照常启动：" + ex.Message); }

        if (updateOnly)
            return 0;

        // Exit codes: 0 after starting the program or with --update-only, 2 when the executable is
        // missing, 3 when starting it throws. The launcher never waits for the main program, so
        // its exit code says nothing about how that program ends.
        return LaunchDesktop(baseDir, args);
    }

    private static bool HasFlag(string[] args, string flag)
    {
        if (args == null)
            return false;
        for (var i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static int LaunchDesktop(string baseDir, string[] args)
    {
        try
        {
            var exePath = Path.Combine(baseDir, DesktopExeName);
            if (!File.Exists(exePath))
            {
                MessageBoxW(IntPtr.Zero, "找不到主程序：" + DesktopExeName + "\r\n\r\n请重新安装「互动课堂」。",
                    "互动课堂", MbIconError | MbOk);
                return 2;
            }

            // Starts the main program as a separate process that the launcher does not wait for,
            // with the install root as working directory.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                WorkingDirectory = baseDir
            };
            // Arguments are only set when there are some, so a plain start passes an empty command
            // line.
            if (args != null && args.Length > 0)
                startInfo.Arguments = BuildArguments(args);

            Process.Start(startInfo);
            return 0;
        }
        catch (Exception ex)
        {
            BootLog.Write(Path.Combine(baseDir, UpdateFolderName), "启动主程序失败：" + ex.Message);
            MessageBoxW(IntPtr.Zero, "启动「互动课堂」失败：" + ex.Message, "互动课堂", MbIconError | MbOk);
            return 3;
        }
    }

    /// <summary>
    /// Rejoins args into one command line. Empty arguments and those with a space or tab are
    /// quoted, with inner quotes escaped as \" and trailing backslashes doubled; other tokens pass
    /// unchanged. For example, C:\My Dir\ becomes "C:\My Dir\\" so that the final backslash doesn't
    /// escape the closing quote.
    /// </summary>
    private static string BuildArguments(string[] args)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var arg in args)
        {
            if (sb.Length > 0)
                sb.Append(' ');
            // 空参数也要加引号才不会丢；结尾的反斜杠加倍，免得把收尾的引号转义掉
            if (arg.Length == 0 || arg.IndexOf(' ') >= 0 || arg.IndexOf('\t') >= 0)
                sb.Append('"').Append(arg.Replace("\"", "\\\"")).Append('\\', arg.Length - arg.TrimEnd('\\').Length).Append('"');
            else
                sb.Append(arg);
        }
        return sb.ToString();
    }

    // --- 引导器并发守卫 ---

    private static bool TryEnterApplyMutex()
    {
        try
        {
            // Created unowned; only WaitOne gives this process ownership.
            _applyMutex = new Mutex(false, ApplyMutexName);
            // 2 秒：等不到就不等，这种并发本来就罕见（要两个引导器同时起），
            // 等不到只是退回到"直接启动"的保守兜底。
            if (_applyMutex.WaitOne(TimeSpan.FromSeconds(2)))
                return true;
            // On timeout the handle is dropped at once, so ReleaseApplyMutex later finds nothing
            // to release.
            _applyMutex.Dispose();
            _applyMutex = null;
            return false;
        }
        catch (AbandonedMutexException)
        {
            // 上一个引导器应用中途崩溃留下的遗弃互斥量：此时已归本进程所有
            return true;
        }
        catch
        {
            // Any other failure counts as not acquired, and Main then logs that another launcher
            // is applying.
            return false;
        }
    }

    private static void ReleaseApplyMutex()
    {
        // Release comes before dispose. A release error is swallowed, but the handle is still
        // disposed and the field cleared.
        try { _applyMutex?.ReleaseMutex(); }
        catch { }
        finally
        {
            _applyMutex?.Dispose();
            _applyMutex = null;
        }
    }

    /// <summary>
    /// Native message box used for the two launch errors, shown with no owner window.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
