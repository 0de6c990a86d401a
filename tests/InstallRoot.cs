using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// 每个测试都启动真实的引导器进程并共用全局命名互斥量，不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIDAVEL.Class.Boot.Tests;

/// <summary>
/// 临时安装根目录：构建好的引导器、libuser32.dll.so 替身，按需加上主程序替身。
/// 根目录放在临时目录下一层，".." 指向的上级目录仍归本测试所有。
/// </summary>
internal sealed class InstallRoot : IDisposable
{
    /// <summary>
    /// Feed address for tests that serve no feed; no Feed in these tests is started on it.
    /// </summary>
    public const string NoFeed = "http://127.0.0.1:1";

    /// <summary>
    /// Outside paths and Dispose both work on this directory rather than on Dir, so nothing a test
    /// writes around the root is left behind.
    /// </summary>
    private readonly string _top = Directory.CreateTempSubdirectory("bridavel-").FullName;

    public InstallRoot(bool desktop = true)
    {
        Dir = Path.Combine(_top, "root");
        Directory.CreateDirectory(Dir);
        // The boot's apphost, assembly, runtime config and libuser32.dll.so must sit in the root;
        // File.Copy throws if any is missing from the test output directory.
        var files = new List<string> { "BRIDAVEL.Class.Boot", "BRIDAVEL.Class.Boot.dll", "BRIDAVEL.Class.Boot.runtimeconfig.json", "libuser32.dll.so" };
        if (desktop)
            files.Add("BRIDAVEL.Class.Desktop.exe");
        foreach (var name in files)
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(Dir, name));
    }

    public string Dir { get; }
    public string Outside(string name) => Path.Combine(_top, name);

    public string Write(string relative, string text)
    {
        var path = Path.Combine(Dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Dir, relative));
    /// <summary>
    /// True for a file or a directory, so payload folders and files can be checked alike.
    /// </summary>
    public bool Exists(string relative) => File.Exists(Path.Combine(Dir, relative)) || Directory.Exists(Path.Combine(Dir, relative));

    /// <summary>主程序替身记下的启动参数；没被拉起时为 null。</summary>
    public string[]? DesktopArgs() => Exists("desktop.args") ? File.ReadAllLines(Path.Combine(Dir, "desktop.args")) : null;

    /// <summary>像用户一样启动引导器；stderr 读到尽头时被它拉起的主程序替身也已结束。</summary>
    public (int Code, string Err) Run(string feed, params string[] args)
    {
        var info = new ProcessStartInfo(Path.Combine(Dir, "BRIDAVEL.Class.Boot")) { RedirectStandardError = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        // The boot takes its feed address from this variable, and every run sets it explicitly.
        info.Environment["BRIDAVEL_FEED"] = feed;
        using var process = Process.Start(info)!;
        // stderr is drained before WaitForExit so a full pipe cannot block the child while the
        // test waits for it.
        var err = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, err);
    }

    public void Dispose() => Directory.Delete(_top, true);
}

/// <summary>测试用的 feed：在 127.0.0.1 上用 HttpListener 提供文件并记下每个请求的路径。</summary>
internal sealed class Feed : IDisposable
{
    private readonly HttpListener _listener = new();

    public Feed(int port, Dictionary<string, byte[]> files)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        // The accept loop runs in the background; GetContextAsync throws once Dispose closes the
        // listener, and that ends the loop.
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url!.AbsolutePath;
                // Recorded before replying, so once the boot has exited every request it made is
                // already in Requests.
                Requests.Enqueue(path);
                if (files.TryGetValue(path, out var body))
                    context.Response.OutputStream.Write(body);
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// A concurrent queue, since the accept loop adds while the test thread reads.
    /// </summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port; the probe stops at once so Feed, or a
        // test that wants nothing listening, can use the port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
