/*
 * Runs the built online-setup.exe under mono against a throwaway python3 http.server, then checks
 * its exit code, the saved download and zentatro.log. Run is the shared path: it writes the given
 * files under dl/client in a web root, serves them on a free port, and starts the setup with
 * TMPDIR, DISPLAY and a base URL aimed at that server. It then runs an optional action, such as a
 * click, and waits for the setup to exit. All tests share one Xvfb display, and each run gets its
 * own temp directories.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// 像用户一样用 mono 在 Xvfb 下运行 online-setup.exe：每次一个 TMPDIR、一个 python3 替身下载站
public class SetupTests
{
    /// <summary>
    /// Four levels up from the test output folder; the stubs and src paths are resolved against it.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly byte[] Stub = File.ReadAllBytes(Path.Combine(Root, "stubs/site/dl/client/drarovan-3d-client-setup-1.0.0.exe"));
    static readonly string Display = StartXvfb();

    static string StartXvfb()
    {
        // -displayfd 1 makes Xvfb print the display number it picked on stdout, which ReadLine
        // reads; Xvfb is killed when the test process exits.
        var x = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24") { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += delegate { x.Kill(); };
        return ":" + x.StandardOutput.ReadLine();
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose; the listener is stopped so python3 can bind the port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    // 等窗口出现，再点击它里面的 (x, y)
    static void Click(string name, int x, int y) => Process.Start(new ProcessStartInfo("xdotool",
        $"search --sync --onlyvisible --name {name} mousemove --window %1 {x} {y} click 1") { Environment = { ["DISPLAY"] = Display } })!.WaitForExit(30000);

    // site: 相对 dl/client 的路径 → 内容；env: "名=值"，值里的 {0} 换成下载站端口，值为空即去掉该变量
    static (int Code, string Tmp, string Log) Run(Dictionary<string, byte[]> site, Action? act = null, params string[] env)
    {
        // tmp becomes the setup's TMPDIR, which receives the download and zentatro.log; dir is the
        // web root.
        string tmp = Directory.CreateTempSubdirectory().FullName, dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in site)
        {
            string p = Path.Combine(dir, "dl/client", f.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!); File.WriteAllBytes(p, f.Value);
        }
        int port = FreePort();
        using var server = Process.Start(new ProcessStartInfo("python3", $"-m http.server --bind 127.0.0.1 --directory {dir} {port}") { RedirectStandardError = true })!;
        // Polls up to 100 times at 100 ms, about 10 s, until the server accepts a connection.
        for (int i = 0; i < 100 && !Connects(port); i++) Thread.Sleep(100);
        var psi = new ProcessStartInfo("mono", Path.Combine(Root, "src/online-setup/bin/Debug/net48/online-setup.exe"));
        foreach (var kv in new[] { "TMPDIR=" + tmp, "DISPLAY=" + Display, "HH_ONLINE_BASE_URL=http://127.0.0.1:{0}/dl/client" }.Concat(env).Select(e => e.Split('=', 2)))
            psi.Environment[kv[0]] = kv[1] == "" ? null : string.Format(kv[1], port);
        using var app = Process.Start(psi)!;
        act?.Invoke();
        bool done = app.WaitForExit(60000);
        // Kill(true) ends the whole process tree; the server is killed before the assert, so a
        // failure leaves no server running.
        if (!done) app.Kill(true);
        server.Kill();
        Assert.True(done, "online-setup 未退出");
        return (app.ExitCode, tmp, File.ReadAllText(Path.Combine(tmp, "zentatro.log")));
    }

    static bool Connects(int port)
    {
        try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; }
    }

    [Fact]
    public void DownloadsVersionedInstallerInTestMode()
    {
        // The trailing newline in version.txt must not reach the file name.
        var r = Run(new() { ["latest/version.txt"] = "1.2.3\n"u8.ToArray(), ["drarovan-3d-client-setup-1.2.3.exe"] = Stub }, null, "HH_ONLINE_TEST_NORUN=1");
        Assert.Equal(0, r.Code);
        Assert.Equal(Stub, File.ReadAllBytes(Path.Combine(r.Tmp, "drarovan-3d-client-setup-1.2.3.exe")));
        Assert.Contains("version=1.2.3", r.Log);
        Assert.Contains("test mode: not running", r.Log);
    }

    [Fact]
    public void FallsBackToLatestSetupWithoutVersion()
    {
        var r = Run(new() { ["latest/setup.exe"] = Stub }, null, "HH_ONLINE_TEST_NORUN=1");
        Assert.Equal(0, r.Code);
        Assert.Equal(Stub, File.ReadAllBytes(Path.Combine(r.Tmp, "drarovan-3d-client-setup-latest.exe")));
        Assert.Contains("version fail: ", r.Log);
    }

    [Fact]
    public void TestUrlOverridesSite()
    {
        // The versioned URL serves other bytes, so matching Stub shows that other.exe was fetched,
        // though it is still saved under the 1.2.3 name.
        var r = Run(new() { ["latest/version.txt"] = "1.2.3"u8.ToArray(), ["drarovan-3d-client-setup-1.2.3.exe"] = "versioned"u8.ToArray(), ["other.exe"] = Stub },
            null, "HH_ONLINE_TEST_NORUN=1", "HH_ONLINE_TEST_URL=http://127.0.0.1:{0}/dl/client/other.exe");
        Assert.Equal(0, r.Code);
        Assert.Equal(Stub, File.ReadAllBytes(Path.Combine(r.Tmp, "drarovan-3d-client-setup-1.2.3.exe")));
    }

    [Fact]
    public void LaunchesDownloadedInstaller()
    {
        // Without NORUN the stub is launched and inherits TMPDIR, so its marker lands in r.Tmp.
        var r = Run(new() { ["latest/version.txt"] = "1.2.3"u8.ToArray(), ["drarovan-3d-client-setup-1.2.3.exe"] = Stub });
        string mark = Path.Combine(r.Tmp, "drarovan-setup-stub.txt");
        // The stub may still be running after the setup exits.
        for (int i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
        Assert.Equal(0, r.Code);
        Assert.True(File.Exists(mark));
        Assert.Contains("launched setup; exiting", r.Log);
    }

    [Fact]
    public void DownloadErrorShowsWarningUntilOk()
    {
        var r = Run(new(), () => Click("^OK$", 20, 10));
        Assert.Equal(0, r.Code);
        Assert.Contains("error: ", r.Log);
    }

    [Fact]
    public void CancelQuitsWhileSiteHangs()
    {
        // The listener never accepts, so requests connect but get no reply.
        var hang = new TcpListener(IPAddress.Loopback, 0); hang.Start();
        var r = Run(new(), () => Click("3D.*-", 370, 132), "HH_ONLINE_BASE_URL=http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port);
        hang.Stop();
        Assert.Equal(0, r.Code);
        Assert.DoesNotContain("url=", r.Log);
    }

    [Fact]
    public void NoDisplayIsFatal()
    {
        // The empty value removes DISPLAY.
        var r = Run(new(), null, "DISPLAY=");
        Assert.Equal(1, r.Code);
        Assert.Contains("fatal: ", r.Log);
    }
}
