/*
 * Serves a manifest and one payload file from a local Feed and runs the boot with --update-only
 * against it, checking when a new build is downloaded, verified, installed with a backup and
 * recorded, and when nothing is fetched or changed. Manifest builds the key=value text the boot
 * fetches first, Serve maps the two request paths to bytes, and Feed.Requests shows which of them
 * the boot asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BRIDAVEL.Class.Boot.Tests;

public class FeedTests
{
    private const string Dll = "BRIDAVEL.Class.Desktop.dll";
    private static readonly byte[] NewDll = Encoding.UTF8.GetBytes("new build");
    /// <summary>
    /// Lower-case hex MD5 of the served payload, used when Manifest gets no md5; the payload is the
    /// 9 bytes of "new build", which is why size defaults to 9.
    /// </summary>
    private static readonly string NewMd5 = Convert.ToHexStringLower(MD5.HashData(NewDll));

    /// <summary>
    /// The file path uses a backslash, yet Serve answers it at /payload/..., so the boot is
    /// expected to turn it into a URL path on the feed.
    /// </summary>
    private static string Manifest(string build = "2.0", string md5 = "", long size = 9, string file = @"payload\" + Dll) =>
        $"# feed\nbuild={build}\nfile={file}\nmd5={(md5 == "" ? NewMd5 : md5)}\nsize={size}\n";

    private static Feed Serve(int port, string manifest) => new(port, new Dictionary<string, byte[]>
    {
        ["/manifest.txt"] = Encoding.UTF8.GetBytes(manifest),
        ["/payload/" + Dll] = NewDll,
    });

    private static InstallRoot OldInstall()
    {
        var root = new InstallRoot();
        root.Write(Dll, "old");
        return root;
    }

    [Fact]
    public void NewBuildReplacesFileAndKeepsBackup()
    {
        using var root = OldInstall();
        var port = Feed.FreePort();
        using var feed = Serve(port, Manifest());

        Assert.Equal(0, root.Run($"http://127.0.0.1:{port}", "--update-only").Code);

        Assert.Equal("new build", root.Read(Dll));
        // The replaced file is kept as .bak- plus the build, and .zbclass-build then holds 2.0,
        // the value the next test uses to skip downloads.
        Assert.Equal("old", root.Read(Dll + ".bak-2.0"));
        Assert.Equal("2.0", root.Read(".zbclass-build"));
    }

    [Fact]
    public void SameBuildFetchesOnlyTheManifest()
    {
        using var root = OldInstall();
        // With the recorded build equal to the manifest's, only the manifest is requested and the
        // file stays.
        root.Write(".zbclass-build", "2.0");
        var port = Feed.FreePort();
        using var feed = Serve(port, Manifest());

        root.Run($"http://127.0.0.1:{port}", "--update-only");

        Assert.Equal(new[] { "/manifest.txt" }, feed.Requests);
        Assert.Equal("old", root.Read(Dll));
    }

    [Theory]
    [InlineData("00000000000000000000000000000000", 9)]
    [InlineData("", 8)]
    public void WrongMd5OrSizeChangesNothing(string md5, long size)
    {
        using var root = OldInstall();
        var port = Feed.FreePort();
        using var feed = Serve(port, Manifest(md5: md5, size: size));

        root.Run($"http://127.0.0.1:{port}", "--update-only");

        Assert.Contains("/payload/" + Dll, feed.Requests);
        Assert.Equal("old", root.Read(Dll));
        Assert.False(root.Exists(Dll + ".bak-2.0"));
        Assert.False(root.Exists(".zbclass-build"));
    }

    [Theory]
    [InlineData("file=payload\\BRIDAVEL.Class.Desktop.dll\nmd5=0\n")]
    [InlineData("build=2.0\nmd5=0\n")]
    [InlineData("build=2.0\nfile=payload\\BRIDAVEL.Class.Desktop.dll\n")]
    [InlineData(null)]
    public void IncompleteOrEscapingManifestIsIgnored(string? manifest)
    {
        using var root = OldInstall();
        var port = Feed.FreePort();
        using var feed = Serve(port, manifest ?? Manifest(file: @"payload\..\" + Dll));

        root.Run($"http://127.0.0.1:{port}", "--update-only");

        Assert.Equal(new[] { "/manifest.txt" }, feed.Requests);
        Assert.Equal("old", root.Read(Dll));
        Assert.False(File.Exists(root.Outside(Dll)));
        Assert.False(root.Exists(".zbclass-build"));
    }

    [Fact]
    public void NoFeedWritesOfflineMarkerAndSkipsProbesForFiveMinutes()
    {
        using var root = OldInstall();
        // Nothing listens on this port yet, so the first run cannot reach a feed and must leave
        // .zbclass-offline.
        var port = Feed.FreePort();

        root.Run($"http://127.0.0.1:{port}", "--update-only");
        Assert.True(root.Exists(".zbclass-offline"));

        // The feed now answers on the same port, yet the run made right after requests nothing, so
        // the offline marker suppresses the probe.
        using var feed = Serve(port, Manifest());
        root.Run($"http://127.0.0.1:{port}", "--update-only");
        Assert.Empty(feed.Requests);
        Assert.Equal("old", root.Read(Dll));
    }
}
