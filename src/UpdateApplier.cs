/*
 * Applies a staged install described by install.pending, copying files under update\<payload> over
 * the install root in two phases and then deleting listed obsolete files. Apply loads the plan
 * through UpdatePlan.Load and waits for the desktop and host processes to exit. It then copies
 * each payload file beside its destination with a .incoming suffix, and only if every copy
 * succeeded swaps each one in with ReplaceWithRetry. Full success removes the pending file and the
 * payload folder. An invalid plan, empty payload, staging failure, partial replacement or
 * exception instead renames the pending file to install.failed.<timestamp>. SweepResidue is called
 * at start when no plan exists and deletes .incoming leftovers and day-old *.d files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace BRIDAVEL.Class.Boot;

/// <summary>
/// 把 install.pending 指向的 payload 目录覆盖到安装根目录。
/// 流程：
/// 1. 等待主程序进程（最多 20 秒）与宿主进程（最多 10 秒）退出——一旦退出，文件句柄释放；
/// 2. 逐文件把 payload 中文件作为 .incoming 暂存到安装目录，然后 File.Replace
///    （原子性替换，比逐文件复制 + 删除更安全）；
/// 3. 对 delete 列表中的相对路径做清理；
/// 4. 全部替换成功时删除 install.pending 和已应用的 payload 目录。
/// 出错时把 pending 隔离（重命名为 install.failed.yyyyMMddHHmmss），
/// 避免"每次启动都重试"的死循环。
/// </summary>
internal static class UpdateApplier
{
    /// <summary>
    /// Also the pattern SweepResidue deletes, so files left by a crash between staging and
    /// replacing vanish at the next start without a plan.
    /// </summary>
    public const string IncomingSuffix = ".incoming";
    /// <summary>
    /// Process names without .exe, which is the form GetProcessesByName matches.
    /// </summary>
    private const string DesktopProcess = "BRIDAVEL.Class.Desktop";
    private const string HostProcess = "BRIDAVEL.Class.Host";

    /// <summary>
    /// 把 pending 描述的新安装覆盖到安装根目录。
    /// 策略保守：任何步骤失败都隔离计划文件。
    /// </summary>
    public static void Apply(string baseDir, string updateDir, string pendingPath)
    {
        try
        {
            // Null here covers a missing file, an empty payload value and a payload folder that
            // does not exist.
            var plan = UpdatePlan.Load(pendingPath, updateDir);
            // payload 必须是 update 目录下的相对路径，否则会从别处复制文件进来再把那个目录删掉
            if (plan == null || !IsSafeRelativePath(plan.Payload))
            {
                BootLog.Write(updateDir, "pending 文件无效（格式错或 payload 缺失），已隔离");
                Quarantine(pendingPath);
                return;
            }

            BootLog.Write(updateDir, "开始应用更新，目标版本 " + plan.Version);

            // 等待旧进程退出，给文件句柄释放时间；超时也继续，
            // 仍被占用的文件会在替换阶段失败并记录
            var desktopExited = WaitExit(DesktopProcess, TimeSpan.FromSeconds(20));
            // The two waits run one after the other, so together they can take up to 30 seconds.
            // Neither timeout stops the update.
            var hostExited = WaitExit(HostProcess, TimeSpan.FromSeconds(10));
            BootLog.Write(
                updateDir,
                $"进程等待完成：Desktop={(desktopExited ? "已退出" : "仍在运行")} " +
                $"Host={(hostExited ? "已退出" : "仍在运行")}");

            var payloadDir = Path.Combine(updateDir, plan.Payload);
            // Lists files recursively as full paths, which the loop below cuts back to paths
            // relative to payloadDir.
            var payloadFiles = Directory.GetFiles(payloadDir, "*", SearchOption.AllDirectories);
            if (payloadFiles.Length == 0)
            {
                BootLog.Write(updateDir, "payload 目录为空，放弃本次更新");
                Quarantine(pendingPath);
                return;
            }

            // 第一步：逐文件复制到安装目录的 .incoming 暂存位
            var staged = new List<StagedFile>(payloadFiles.Length);
            var failed = new List<string>();
            foreach (var src in payloadFiles)
            {
                // Example: payloadDir update\p1 and file update\p1\x\a.dll give x\a.dll, which
                // then targets baseDir\x\a.dll.
                var relative = src.Substring(payloadDir.Length).TrimStart('\\', '/');
                // Skipped files do not count as failures, so they never block the rest of the
                // update.
                if (!IsSafeRelativePath(relative))
                {
                    BootLog.Write(updateDir, "跳过非法路径：" + relative);
                    continue;
                }
                var dest = Path.Combine(baseDir, relative);
                try
                {
                    var dir = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dir))
                        Directory.CreateDirectory(dir);
                    var incoming = dest + IncomingSuffix;
                    // Staging next to the destination keeps the new file on the same volume, which
                    // File.Replace needs.
                    File.Copy(src, incoming, true);
                    staged.Add(new StagedFile(incoming, dest, relative));
                }
                catch (Exception ex)
                {
                    // 先记下失败，暂存结束后统一决定是否放弃
                    failed.Add(relative);
                    BootLog.Write(updateDir, "复制到暂存失败 " + relative + "：" + ex.Message);
                }
            }

            // A single staging failure abandons the whole update before any real file has been
            // touched.
            if (failed.Count > 0)
            {
                // 暂存阶段有失败 → 清理 .incoming，隔离 pending
                BootLog.Write(updateDir, $"暂存阶段有 {failed.Count}/{payloadFiles.Length} 个文件失败，放弃覆盖以保护现有安装");
                Cleanup(staged, updateDir);
                Quarantine(pendingPath);
                return;
            }

            // 第二步：逐文件替换真实文件；极少数文件被残余句柄占用时用重试补偿
            var replaceFailed = new List<string>();
            // Replacement keeps going after a failure, so a partial result can mix new and old
            // files. The files left old are listed in the log.
            foreach (var item in staged)
            {
                if (ReplaceWithRetry(item.Incoming, item.Destination))
                    continue;
                replaceFailed.Add(item.Relative);
                BootLog.Write(updateDir, "覆盖失败（文件被占用？）" + item.Relative);
            }

            // 第三步：清理 delete 列表（旧版本多余文件）
            foreach (var relative in plan.Delete)
            {
                // Entries that fail the path check are skipped without logging. The delete list is
                // processed even when some replacements failed.
                if (!IsSafeRelativePath(relative))
                    continue;
                try
                {
                    var target = Path.Combine(baseDir, relative);
                    if (File.Exists(target))
                        File.Delete(target);
                }
                catch (Exception ex)
                {
                    BootLog.Write(updateDir, "删除旧文件失败 " + relative + "：" + ex.Message);
                }
            }

            // 清理所有暂存 .incoming（成功的替换已经自动没了，残留只会出现在替换失败的文件上）
            Cleanup(staged, updateDir);

            // Success is judged by replacements alone; delete-list errors are only logged.
            if (replaceFailed.Count == 0)
            {
                BootLog.Write(updateDir, "更新应用完成：" + plan.Version);
                TryDelete(pendingPath);
                // 把已经应用的 payload 目录也一起清掉，保持 update\ 干净
                TryDeleteDirectory(payloadDir);
                // The parent is removed only if it is empty. For a payload directly under update\,
                // that parent is update\ itself, which still holds boot.log and therefore stays.
                var payloadParent = Path.GetDirectoryName(payloadDir);
                if (!string.IsNullOrEmpty(payloadParent))
                    TryDeleteEmptyDirectory(payloadParent);
            }
            else
            {
                BootLog.Write(updateDir, $"更新部分完成，{replaceFailed.Count} 个文件未替换：{string.Join("、", replaceFailed)}");
                // 隔离 pending，避免下次启动反复重试
                Quarantine(pendingPath);
            }
        }
        catch (Exception ex)
        {
            // Any unexpected exception, including one from listing the payload, ends with the plan
            // quarantined so the next start does not try again.
            BootLog.Write(updateDir, "应用更新异常：" + ex);
            Quarantine(pendingPath);
        }
    }

    /// <summary>
    /// 引导器启动时扫一遍残留的 *.incoming 临时文件（上次更新崩溃时留下的），
    /// 以及超过一天未修改的 *.dll.d/*.exe.d/*.json.d/*.pdb.d 文件，直接删掉。
    /// </summary>
    public static void SweepResidue(string baseDir, string updateDir)
    {
        try
        {
            // Walks the whole install tree recursively. Each delete is independent, so one locked
            // file doesn't stop the rest.
            foreach (var file in Directory.GetFiles(baseDir, "*" + IncomingSuffix, SearchOption.AllDirectories))
            {
                try { File.Delete(file); } catch { }
            }

            foreach (var pattern in new[] { "*.dll.d", "*.exe.d", "*.json.d", "*.pdb.d" })
            foreach (var file in Directory.GetFiles(baseDir, pattern, SearchOption.AllDirectories))
            {
                try
                {
                    // 文件超过 1 天无修改才删掉
                    var info = new FileInfo(file);
                    // Only files last written more than 24 hours ago are removed.
                    if (info.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                        info.Delete();
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            BootLog.Write(updateDir, "清理残留失败：" + ex.Message);
        }
    }

    /// <summary>
    /// File.Replace 带重试：兼容进程刚退出、句柄释放稍慢的场景。
    /// </summary>
    private static bool ReplaceWithRetry(string incoming, string destination)
    {
        // Sleeps 250, 500, 750 and 1000 ms after failed attempts, including after the last one.
        // The worst case is about 2.5 seconds before returning false.
        const int attempts = 4;
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                // File.Replace needs an existing destination, so new files are moved into place
                // instead. Either way the .incoming file is consumed on success.
                if (File.Exists(destination))
                    File.Replace(incoming, destination, null);
                else
                    File.Move(incoming, destination);
                return true;
            }
            catch (IOException)
            {
                // 等一下再试，给 OS 时间把句柄真正关掉
                Thread.Sleep(250 * (i + 1));
            }
            catch (UnauthorizedAccessException)
            {
                try
                {
                    // Access denied can come from a read-only destination, so the attribute is
                    // cleared before the next attempt.
                    var info = new FileInfo(destination);
                    if (info.Exists)
                        info.IsReadOnly = false;
                }
                catch { }
                Thread.Sleep(250 * (i + 1));
            }
        }
        return false;
    }

    /// <summary>
    /// 等待指定名字的进程全部退出；最多等 timeout。
    /// </summary>
    private static bool WaitExit(string processName, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (!IsAnyRunning(processName))
                return true;
            Thread.Sleep(200);
        }
        // One last check after the deadline, so a process that exits during the final sleep still
        // counts as exited.
        return !IsAnyRunning(processName);
    }

    private static bool IsAnyRunning(string processName)
    {
        Process[] processes;
        try
        {
            // If the process list can't be read, no process is treated as running and the update
            // goes ahead.
            processes = Process.GetProcessesByName(processName);
        }
        catch
        {
            return false;
        }

        try
        {
            foreach (var p in processes)
            {
                try
                {
                    if (p.HasExited)
                        continue;
                    // 排除自身：不存在但防御性检查
                    if (p.Id == Process.GetCurrentProcess().Id)
                        continue;
                    return true;
                }
                catch
                {
                    // 访问已退出进程可能抛异常，视为未运行
                }
            }
        }
        finally
        {
            // Every Process object is disposed, including when the loop returns early.
            foreach (var p in processes)
                p.Dispose();
        }
        return false;
    }

    /// <summary>
    /// 拒绝越级的相对路径（anti path-traversal）。
    /// </summary>
    private static bool IsSafeRelativePath(string relative)
    {
        // Rejects blank, rooted (such as C:\x or \x) and any path with a .. segment, splitting on
        // both separators. Other forms, such as x\.\a.dll, pass.
        if (string.IsNullOrWhiteSpace(relative))
            return false;
        if (Path.IsPathRooted(relative))
            return false;
        foreach (var segment in relative.Split('\\', '/'))
        {
            if (segment == "..")
                return false;
        }
        return true;
    }

    /// <summary>
    /// Pairs a .incoming copy with its final destination and the relative path used in log lines.
    /// </summary>
    private readonly struct StagedFile
    {
        public StagedFile(string incoming, string destination, string relative)
        {
            Incoming = incoming;
            Destination = destination;
            Relative = relative;
        }

        public string Incoming { get; }
        public string Destination { get; }
        public string Relative { get; }
    }

    /// <summary>
    /// Deletes whatever .incoming files remain. After the replace phase, only those of failed
    /// replacements are left, because successful replaces consumed theirs.
    /// </summary>
    private static void Cleanup(IEnumerable<StagedFile> staged, string updateDir)
    {
        foreach (var item in staged)
        {
            try
            {
                if (File.Exists(item.Incoming))
                    File.Delete(item.Incoming);
            }
            catch
            {
                // 残留的 .incoming 下次启动扫描会清掉，这里不阻断
            }
        }
    }

    /// <summary>
    /// 把 pending 重命名为带时间戳的文件名，防止下次启动继续重试这个明显有问题的计划。
    /// </summary>
    private static void Quarantine(string pendingPath)
    {
        // Only one failed plan is kept: earlier install.failed.* files are deleted first. The name
        // has one-second resolution, and an existing file with the same name is replaced. If the
        // rename fails, the pending file is deleted so it still isn't retried.
        try
        {
            if (!File.Exists(pendingPath))
                return;
            var dir = Path.GetDirectoryName(pendingPath) ?? ".";
            // 先收掉之前所有 install.failed.* 文件，保持目录整洁（旧计划反正用不上了）
            try
            {
                foreach (var existing in Directory.GetFiles(dir, "install.failed.*"))
                {
                    try { File.Delete(existing); } catch { }
                }
            }
            catch { }

            var failedPath = Path.Combine(dir, "install.failed." + DateTime.Now.ToString("yyyyMMddHHmmss"));
            if (File.Exists(failedPath))
                File.Delete(failedPath);
            File.Move(pendingPath, failedPath);
        }
        catch
        {
            // 隔离也不成功就干脆直接删掉 pending
            TryDelete(pendingPath);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // 删不掉也不阻断
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch
        {
            // 非关键，忽略
        }
    }

    /// <summary>
    /// Removes the directory only when it holds no files and no subdirectories.
    /// </summary>
    private static void TryDeleteEmptyDirectory(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return;
            if (Directory.GetFileSystemEntries(path).Length != 0)
                return;
            Directory.Delete(path);
        }
        catch
        {
            // 非关键，忽略
        }
    }
}
