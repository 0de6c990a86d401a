/*
 * Runs the real boot executable against a throwaway install directory and checks what it leaves
 * behind: applying a staged update plan, quarantining bad plans, sweeping leftover files, passing
 * arguments to the desktop program, exit codes, the apply mutex, log rollover and plan parsing.
 * Each test builds files through InstallRoot and calls Run once or twice with the NoFeed address,
 * so no test Feed is involved. It then asserts on files, the log under update/, the exit code and
 * the arguments the desktop program recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace BRIDAVEL.Class.Boot.Tests;

public class BootTests
{
    /// <summary>
    /// Expected in the missing-desktop error text; roots built with desktop: false lack this file
    /// until a test writes it.
    /// </summary>
    private const string DesktopExe = "BRIDAVEL.Class.Desktop.exe";

    [Fact]
    public void AppliesStagedUpdate()
    {
        // No desktop program is copied, yet exit code 0 is expected, because --update-only runs
        // only the update step.
        using var root = new InstallRoot(desktop: false);
        root.Write("BRIDAVEL.Class.Desktop.dll", "v1");
        root.Write("old.dll", "old");
        root.Write("update/payload-2/BRIDAVEL.Class.Desktop.dll", "v2");
        root.Write("update/payload-2/lang/zh.json", "zh");
        // The plan is made of key=value lines: version names the target, payload is a folder under
        // update/ whose tree is copied over the root, and delete lists files to remove;
        // lang/zh.json arriving from the payload's subfolder shows nested paths are kept.
        root.Write("update/install.pending", "version=2.0\npayload=payload-2\ndelete=old.dll\n");

        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "--update-only").Code);

        Assert.Equal("v2", root.Read("BRIDAVEL.Class.Desktop.dll"));
        Assert.Equal("zh", root.Read("lang/zh.json"));
        Assert.False(root.Exists("old.dll"));
        // A successful apply consumes both the plan and its payload folder, so a later boot finds
        // nothing to apply.
        Assert.False(root.Exists("update/install.pending"));
        Assert.False(root.Exists("update/payload-2"));
        // The [\s\S]* lets other log lines sit between the start and finish entries, and both must
        // carry the version 2.0 taken from the plan.
        Assert.Matches("开始应用更新，目标版本 2.0[\\s\\S]*更新应用完成：2.0", root.Read("update/boot.log"));
    }

    /// <summary>
    /// The four plans have no payload line, name a missing folder, name the empty folder created
    /// below, or climb two levels from update/ into the outside folder beside the root; each must
    /// be rejected without touching the install.
    /// </summary>
    [Theory]
    [InlineData("version=2.0\n")]
    [InlineData("version=2.0\npayload=missing\n")]
    [InlineData("version=2.0\npayload=empty\n")]
    [InlineData("version=2.0\npayload=../../outside\n")]
    public void QuarantinesBadPlan(string pending)
    {
        using var root = new InstallRoot();
        root.Write("BRIDAVEL.Class.Desktop.dll", "v1");
        Directory.CreateDirectory(Path.Combine(root.Dir, "update/empty"));
        Directory.CreateDirectory(root.Outside("outside"));
        File.WriteAllText(root.Outside("outside/a.dll"), "outside");
        // An older quarantined plan; the Single assert below expects it gone, leaving only the
        // plan rejected in this run.
        root.Write("update/install.failed.20200101000000", "older");
        root.Write("update/install.pending", pending);

        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "go").Code);

        // The rejected plan is moved, not deleted: it reappears as install.failed plus a 14-digit
        // stamp, with its text unchanged.
        var failed = Assert.Single(Directory.GetFiles(Path.Combine(root.Dir, "update"), "install.failed.*"));
        Assert.Matches(@"install\.failed\.\d{14}$", failed);
        Assert.Equal(pending, File.ReadAllText(failed));
        Assert.False(root.Exists("update/install.pending"));
        Assert.Equal("v1", root.Read("BRIDAVEL.Class.Desktop.dll"));
        // a.dll exists only in the outside folder, so its absence proves the escaping payload path
        // was not followed.
        Assert.False(root.Exists("a.dll"));
        Assert.True(File.Exists(root.Outside("outside/a.dll")));
        // A bad plan does not stop the boot: the desktop program still starts with the original
        // arguments.
        Assert.Equal(new[] { "go" }, root.DesktopArgs());
    }

    [Fact]
    public void SweepsResidue()
    {
        using var root = new InstallRoot(desktop: false);
        // These .incoming files are fresh, yet they must still be removed, so their age does not
        // matter.
        root.Write("a.dll.incoming", "");
        root.Write("sub/b.exe.incoming", "");
        // These .d files are backdated two days and must go, while new.dll.d, written just now,
        // must stay, so the .d sweep depends on file age.
        var old = new[] { "x.dll.d", "x.exe.d", "x.json.d", "sub/x.pdb.d" };
        foreach (var name in old)
            File.SetLastWriteTimeUtc(root.Write(name, ""), DateTime.UtcNow.AddDays(-2));
        root.Write("new.dll.d", "");

        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "--update-only").Code);

        foreach (var name in old.Append("a.dll.incoming").Append("sub/b.exe.incoming"))
            Assert.False(root.Exists(name), name);
        Assert.True(root.Exists("new.dll.d"));
    }

    [Fact]
    public void StartsDesktopWithSameArguments()
    {
        using var root = new InstallRoot();

        // One argument holds a space and non-ASCII text; ArgumentList in Run passes each one
        // whole, and the recorded lines must match them one for one.
        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "--class", "三年 二班", "-x").Code);
        Assert.Equal(new[] { "--class", "三年 二班", "-x" }, root.DesktopArgs());

        // Deleting the record first means a null below can only come from this run, showing
        // --update-only does not start the desktop program.
        File.Delete(Path.Combine(root.Dir, "desktop.args"));
        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "--update-only").Code);
        Assert.Null(root.DesktopArgs());
    }

    [Fact]
    public void ReportsMissingOrUnstartableDesktop()
    {
        using var root = new InstallRoot(desktop: false);
        // Exit code 2 is expected when the desktop executable is absent.
        var missing = root.Run(InstallRoot.NoFeed);
        Assert.Equal(2, missing.Code);
        Assert.Contains("找不到主程序：" + DesktopExe, missing.Err);

        // A text file under the executable's name exists but cannot be launched, which must give
        // exit code 3, a stderr message and a log entry.
        root.Write(DesktopExe, "#!/bin/sh\n");
        var unstartable = root.Run(InstallRoot.NoFeed);
        Assert.Equal(3, unstartable.Code);
        Assert.Contains("启动「互动课堂」失败", unstartable.Err);
        Assert.Contains("启动主程序失败", root.Read("update/boot.log"));
    }

    [Fact]
    public void LeavesPlanToTheBootHoldingTheMutex()
    {
        using var root = new InstallRoot();
        root.Write("update/p/a.dll", "new");
        root.Write("update/install.pending", "version=2.0\npayload=p\n");

        // The test takes the same named mutex the boot uses while applying, so the boot started
        // inside the try finds it held.
        using var mutex = new Mutex(false, @"Global\BRIDAVELClass.Boot.Apply");
        mutex.WaitOne();
        try
        {
            Assert.Equal(0, root.Run(InstallRoot.NoFeed, "go").Code);
        }
        finally
        {
            // Mutex ownership belongs to a thread, so the release runs in finally on the thread
            // that called WaitOne, even when the assert throws.
            mutex.ReleaseMutex();
        }

        // With the mutex held elsewhere, the boot leaves the plan and payload to that holder, logs
        // why, and still starts the desktop program.
        Assert.True(root.Exists("update/install.pending"));
        Assert.True(root.Exists("update/p/a.dll"));
        Assert.False(root.Exists("a.dll"));
        Assert.Contains("另一个引导器正在应用更新", root.Read("update/boot.log"));
        Assert.Equal(new[] { "go" }, root.DesktopArgs());
    }

    [Fact]
    public void LogStartsAfreshOver256KB()
    {
        using var root = new InstallRoot(desktop: false);
        // 300 KB is over the 256 KB named in the test; the plan has no payload, so the run logs
        // exactly one entry.
        root.Write("update/boot.log", new string('x', 300 * 1024));
        root.Write("update/install.pending", "version=2.0\n");

        root.Run(InstallRoot.NoFeed, "--update-only");

        // The old content is itself one long line of x, so a single line that starts with a
        // timestamp proves the log was replaced, not appended to; the regex fixes the entry format
        // as millisecond timestamp, pid, then message.
        var line = Assert.Single(File.ReadAllLines(Path.Combine(root.Dir, "update/boot.log")));
        Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\] pid=\d+ pending 文件无效", line);
    }

    [Fact]
    public void PlanSkipsCommentsAndUnknownLines_DeleteLeavesUnsafePathsAlone()
    {
        using var root = new InstallRoot(desktop: false);
        root.Write("a.txt", "a");
        root.Write("sub/b.txt", "b");
        var outside = root.Outside("outside.txt");
        var rooted = root.Outside("rooted.txt");
        File.WriteAllText(outside, "");
        File.WriteAllText(rooted, "");
        root.Write("update/p/new.txt", "new");
        root.Write("update/install.pending",
            $"# 注释\n\nunknown=1\nno-equals\n=x\n version = 3.1 \npayload=p\ndelete= a.txt | |sub/b.txt|../outside.txt|{rooted}\n");

        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "--update-only").Code);

        Assert.Equal("new", root.Read("new.txt"));
        Assert.False(root.Exists("a.txt"));
        Assert.False(root.Exists("sub/b.txt"));
        Assert.True(File.Exists(outside));
        Assert.True(File.Exists(rooted));
        Assert.Contains("更新应用完成：3.1", root.Read("update/boot.log"));
    }

    [Fact]
    public void StagingFailureLeavesInstallUntouched()
    {
        using var root = new InstallRoot(desktop: false);
        root.Write("a.dll", "a1");
        root.Write("b.dll", "b1");
        // A directory named b.dll.incoming blocks staging b.dll, so one of the two payload files
        // fails to stage.
        Directory.CreateDirectory(Path.Combine(root.Dir, "b.dll.incoming"));
        root.Write("update/p/a.dll", "a2");
        root.Write("update/p/b.dll", "b2");
        root.Write("update/install.pending", "version=2.0\npayload=p\n");

        Assert.Equal(0, root.Run(InstallRoot.NoFeed, "--update-only").Code);

        // Neither original changed and a.dll's staged copy is gone, so a staging failure undoes
        // all staging before any file is replaced, and the plan is quarantined as in
        // QuarantinesBadPlan.
        Assert.Equal("a1", root.Read("a.dll"));
        Assert.Equal("b1", root.Read("b.dll"));
        Assert.False(root.Exists("a.dll.incoming"));
        Assert.False(root.Exists("update/install.pending"));
        Assert.Single(Directory.GetFiles(Path.Combine(root.Dir, "update"), "install.failed.*"));
        Assert.Contains("暂存阶段有 1/2 个文件失败", root.Read("update/boot.log"));
    }
}
