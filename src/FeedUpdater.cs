/*
 * Checks a feed for a newer build of one installed file and, if there is one, downloads it,
 * verifies it and copies it into the install root before the main program starts. TryUpdate guards
 * the whole pass with a machine-wide named mutex and sends every exception to the boot log. Run
 * reads the local build marker and skips the pass for five minutes after a failed probe. It then
 * calls FetchPlan, which polls each source for manifest.txt within a shared 4-second budget and
 * hands the text to Parse. Download tries the sources again for the named file and checks its size
 * and MD5, and Run overwrites the target only after that passes. The build marker is written only
 * after the copy succeeds, so any earlier exit leaves the next start checking again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BRIDAVEL.Class.Boot;

/// <summary>
/// 直投 feed 的网络自更新。
/// 这一级的设计目标按优先级：
/// <list type="number">
///   <item>无网络时尽快放弃：取 manifest 的总时间预算 4 秒，取不到就写离线标记，5 分钟内不再探测；</item>
///   <item>构建之间增量：manifest 给出目标构建号 + 文件 + md5，和本机 .zbclass-build 比对，相同直接返回；</item>
///   <item>文件被锁定无法替换就跳过：只写日志，下次启动重试。</item>
/// </list>
/// 源按顺序尝试：学校内网 IP → 本机 DNS 名 → tailnet 名（内网优先）。
/// 设了环境变量 BRIDAVEL_FEED（一个或多个地址，以 ; 分隔）时用它代替内置源列表。
/// </summary>
internal static class FeedUpdater
{
    /// <summary>
    /// Built once when the type is initialized. If the variable is set, its semicolon-separated
    /// entries replace the built-in list, with empty entries dropped and each entry trimmed. A
    /// value with no usable entries gives an empty array, and then FetchPlan and Download have
    /// nothing to try. Both loops walk the list from front to back, so order sets priority.
    /// </summary>
    private static readonly string[] Sources =
        Environment.GetEnvironmentVariable("BRIDAVEL_FEED")?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? new[]
    {
        "http://192.168.1.81:8899",
        "http://feedhost.example:8899",
        "http://feedhost.tailnet.example:8899",
    };

    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so launchers started in
    /// different user sessions on the same machine also take turns.
    /// </summary>
    private const string MutexName = @"Global\BRIDAVELClass.Boot.Feed";
    /// <summary>
    /// Both marker files live in the install root next to the main executable, not in the update
    /// folder with boot.log.
    /// </summary>
    private const string MarkerFile = ".zbclass-build";
    private const string OfflineMarker = ".zbclass-offline";
    private const int OfflineSkipMinutes = 5;
    /// <summary>
    /// Total time FetchPlan may spend across all sources. See the worked split where the remaining
    /// budget is computed.
    /// </summary>
    private const int ManifestBudgetMs = 4000;

    /// <summary>
    /// 主入口。调用方应已经完成上一轮 <see cref="UpdateApplier"/> 的应用——
    /// 网络更新直接覆盖文件，两条路同时在磁盘上动它会自己打架。
    /// </summary>
    internal static void TryUpdate(string baseDir)
    {
        // 在安装根目录之外运行（dev 构建 bin\Debug）没有主程序可更新，直接退出。
        if (!File.Exists(Path.Combine(baseDir, "BRIDAVEL.Class.Desktop.exe")))
            return;

        // Declared outside the try so that the finally can release and dispose it even when
        // construction or waiting throws.
        Mutex? mutex = null;
        try
        {
            mutex = new Mutex(false, MutexName);
            bool owned;
            // Waits up to 20 seconds for another launcher's feed pass to finish. An
            // AbandonedMutexException means the previous holder died without releasing, and the
            // wait still hands ownership to this thread, so it counts as owned.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(20)); }
            catch (AbandonedMutexException) { owned = true; }
            // If the mutex can't be had in time, the network update is skipped for this start
            // rather than delaying the launch further.
            if (!owned)
                return;
            Run(baseDir);
        }
        catch (Exception ex)
        {
            // 最后一道防线：任何异常只写日志，绝不影响启动
            BootLog.Write(Path.Combine(baseDir, "update"), "网络自更新异常，照常启动：" + ex.Message);
        }
        finally
        {
            // ReleaseMutex throws when this thread does not hold the mutex, as on the timeout
            // path, so it has its own empty catch. Dispose runs either way.
            try { mutex?.ReleaseMutex(); } catch { }
            mutex?.Dispose();
        }
    }

    /// <summary>
    /// One update pass. Every early return leaves both the installed file and the build marker as
    /// they were, so a later start repeats the check.
    /// </summary>
    private static void Run(string baseDir)
    {
        var updateDir = Path.Combine(baseDir, "update");
        var markerPath = Path.Combine(baseDir, MarkerFile);
        var offlinePath = Path.Combine(baseDir, OfflineMarker);
        // 本地已知构建号：没有标记文件就当作空，任何 feed 构建都视为新的
        var currentBuild = File.Exists(markerPath) ? File.ReadAllText(markerPath).Trim() : string.Empty;

        // 短时离线标记——刚查不到就别每次启动都再试（省网络 IO 也省时间）
        if (IsRecentlyOffline(offlinePath))
            return;

        // Null means no source returned a manifest with build, file and md5 within the time
        // budget.
        var plan = FetchPlan();
        if (plan == null)
        {
            // manifest 都取不到：记一条离线标记兼当作本轮的终点。
            // 写失败不致命——最多下次仍会探测一次。
            try { File.WriteAllText(offlinePath, DateTime.Now.ToString("O")); } catch { }
            return;
        }

        // 抓到了清单，离线标记无效了（feed 回来了）
        try { if (File.Exists(offlinePath)) File.Delete(offlinePath); } catch { }

        // Case-insensitive equality is the only comparison. Any different build string, older or
        // newer, counts as an update.
        if (string.Equals(plan.Build, currentBuild, StringComparison.OrdinalIgnoreCase))
            return; // 已经是最新

        BootLog.Write(updateDir, "发现新构建 " + plan.Build + "（当前 " + (currentBuild.Length == 0 ? "未知" : currentBuild) + "），开始取包");

        // 下载前先确认目标路径的文件夹存在
        var relative = plan.File.Replace('/', '\\');
        // The manifest names the file as the feed stores it, under payload\, and that prefix is
        // removed so the rest maps onto the install root. For example,
        // file=payload/BRIDAVEL.Class.Desktop.dll targets baseDir\BRIDAVEL.Class.Desktop.dll.
        // Download still requests the unstripped path from the feed.
        if (relative.StartsWith("payload\\", StringComparison.OrdinalIgnoreCase))
            relative = relative.Substring("payload\\".Length);
        relative = relative.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        // GetFullPath resolves any .. segments first, so the checks below look at the real
        // location.
        var target = Path.GetFullPath(Path.Combine(baseDir, relative));
        var folder = Path.GetDirectoryName(target);
        // Only a folder that already exists is accepted. Unlike UpdateApplier, this path never
        // creates directories.
        if (folder == null || !Directory.Exists(folder))
        {
            BootLog.Write(updateDir, "清单里的路径不可用：" + plan.File);
            return;
        }
        // The resolved target must start with the install root text, compared case-insensitively.
        // Manifest entries that resolve anywhere else are logged and ignored.
        if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            BootLog.Write(updateDir, "清单路径越界，忽略：" + plan.File);
            return; // 路径穿越防线：文件名里只能有相对安装根目录的部分
        }

        // 下载到临时目录，md5 与清单一致才算合法；不一致就丢弃，绝不动线上的文件
        var temp = Path.Combine(Path.GetTempPath(), "bridavel-feed-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dll");
        // The temp name carries eight hex digits of a fresh GUID, so leftover or parallel
        // downloads don't collide. The finally below removes the file on every way out of this
        // block.
        try
        {
            if (!Download(plan, temp))
                return;

            if (File.Exists(target))
            {
                // 只保留原版一份备份（本次升级的回退点）——已有备份不重复写
                var backup = target + ".bak-" + plan.Build;
                try { if (!File.Exists(backup)) File.Copy(target, backup, true); } catch { }
            }
            // Overwrites in place. If the main program has the file open this throws, and the
            // catch logs it and leaves the marker unchanged.
            File.Copy(temp, target, true);
            // Written after the copy, so the marker only ever names a build whose file was
            // actually put in place.
            File.WriteAllText(markerPath, plan.Build);
            BootLog.Write(updateDir, "已自动更新到 " + plan.Build + "：" + relative);
        }
        catch (Exception ex)
        {
            // 文件被占用（主程序正在运行）：直接跳过这一次，下次启动再试
            BootLog.Write(updateDir, "自动更新失败（继续用现有版本启动）：" + ex.Message);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Returns true only when the marker holds a parseable timestamp less than five minutes old. A
    /// missing, unreadable or unparseable marker means probe again. For example, a marker from
    /// 10:00:00 skips a start at 10:04:59 but not one at 10:05:00, and a timestamp in the future
    /// gives a negative difference that also counts as recent.
    /// </summary>
    private static bool IsRecentlyOffline(string offlinePath)
    {
        try
        {
            if (!File.Exists(offlinePath))
                return false;
            if (!DateTime.TryParse(File.ReadAllText(offlinePath).Trim(), out var at))
                return false;
            return (DateTime.Now - at).TotalMinutes < OfflineSkipMinutes;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The first source that yields a complete plan wins. A source that answers with an unusable
    /// manifest falls through to the next one.
    /// </summary>
    private static Plan? FetchPlan()
    {
        // 用全局时间预算把多源轮询的总耗时卡死：每个源最多 1.5 秒，
        // 且不超过剩余预算；剩余不足 300 毫秒就不再尝试
        var sw = Stopwatch.StartNew();
        foreach (var source in Sources)
        {
            // Worked case with three sources that all time out: the first gets 1500 ms, leaving
            // 2500. The second gets 1500, leaving 1000. The third gets only 1000, and any fourth
            // source would find the 300 ms floor reached and stop the loop.
            var remaining = ManifestBudgetMs - (int)sw.ElapsedMilliseconds;
            if (remaining <= 300)
                break;
            // The same value serves as both the response timeout and the read timeout.
            var text = GetText(source + "/manifest.txt", Math.Min(1500, remaining));
            if (text == null)
                continue;
            var plan = Parse(text);
            if (plan != null)
                return plan;
        }
        return null;
    }

    /// <summary>
    /// manifest 的最小格式：build=0.0.0.0 / file=payload\BRIDAVEL.Class.Desktop.dll / md5=... / size=...
    /// 忽略 # 开头的注释行和空行，字段顺序无关。build/file/md5 三项任一缺失拒绝使用。
    /// </summary>
    private static Plan? Parse(string text)
    {
        // Keys match case-insensitively, and when a key repeats, its last value wins.
        var fields = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.Split('\n'))
        {
            // Splitting on \n and then trimming handles both LF and CRLF manifests.
            var l = line.Trim().TrimEnd('\r');
            if (l.Length == 0 || l[0] == '#')
                continue;
            var eq = l.IndexOf('=');
            // Skips lines with no '=' and lines with an empty key. Only the first '=' splits, so a
            // value may contain more of them.
            if (eq <= 0)
                continue;
            fields[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
        }
        if (!fields.TryGetValue("build", out var build) || string.IsNullOrEmpty(build))
            return null;
        if (!fields.TryGetValue("file", out var file) || string.IsNullOrEmpty(file))
            return null;
        if (!fields.TryGetValue("md5", out var md5) || string.IsNullOrEmpty(md5))
            return null;
        // size is optional. A missing or non-numeric value leaves 0, which Download treats as no
        // size check.
        long size = 0;
        if (fields.TryGetValue("size", out var sizeText))
            long.TryParse(sizeText, out size);
        return new Plan { Build = build, File = file, Md5 = md5, Size = size };
    }

    /// <summary>
    /// Reads the whole body as ASCII. Any failure returns null, including an HTTP error status,
    /// which GetResponse raises as an exception.
    /// </summary>
    private static string? GetText(string url, int timeoutMs)
    {
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.Proxy = null; // 校内局域网不走代理
            req.KeepAlive = false;
            req.UserAgent = "BRIDAVELClassBoot/1.1";
            using var resp = (HttpWebResponse)req.GetResponse();
            using var reader = new StreamReader(resp.GetResponseStream(), Encoding.ASCII);
            return reader.ReadToEnd();
        }
        catch
        {
            return null; // 超时/拒绝连接/路径不存在都是"源不通"，不区分报错
        }
    }

    /// <summary>
    /// Tries every source, not only the one that served the manifest, and writes each attempt over
    /// dest. Returns true at the first download that passes both the size check and the hash check.
    /// </summary>
    private static bool Download(Plan plan, string dest)
    {
        foreach (var source in Sources)
        {
            var url = source + "/" + plan.File.Replace('\\', '/');
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Allows 15 s to get a response, but up to 120 s for stream reads, because the
                // payload file is far larger than the manifest.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 120000;
                req.Proxy = null;
                req.KeepAlive = false;
                req.UserAgent = "BRIDAVELClassBoot/1.1";
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var fs = File.Create(dest))
                    stream.CopyTo(fs, 81920);

                var info = new FileInfo(dest);
                if (plan.Size > 0 && info.Length != plan.Size)
                    continue; // 尺寸不对说明下到一半断线，换下一个源重下整包（不做断点续传）
                if (!string.Equals(Hash(dest), plan.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(dest); } catch { }
                    continue; // 校验不过：可能是传输被截断/缓存损坏，换下一个源
                }
                return true;
            }
            catch
            {
                // A network or file error removes any partial file and moves on to the next
                // source.
                try { if (File.Exists(dest)) File.Delete(dest); } catch { }
            }
        }
        // Every source failed. Run then returns, and its finally deletes the temp path.
        return false;
    }

    /// <summary>
    /// Returns the MD5 digest as 32 lower-case hex characters. Download compares it with the
    /// manifest value ignoring case.
    /// </summary>
    private static string Hash(string path)
    {
        using (var md5 = MD5.Create())
        using (var fs = File.OpenRead(path))
        {
            var hash = md5.ComputeHash(fs);
            var sb = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>
    /// Manifest fields as parsed. Size stays 0 when the manifest gave none.
    /// </summary>
    private sealed class Plan
    {
        public string Build = string.Empty;
        public string File = string.Empty;
        public string Md5 = string.Empty;
        public long Size;
    }
}
