/*
 * Tests that drive the setup executable under mono as a child process, pointing its home folder,
 * download site, runtime dist URL and tracker port at a per-test temp folder and local servers
 * through environment variables. xUnit builds a new instance for each test, so every test gets its
 * own folder, port and captured output. Archive or Tray starts a download server and sets site
 * before Trakr launches the program, since Trakr copies site into the environment. Menu then
 * drives the tray icon with xdotool, and assertions poll Trakr's output or its HTTP ports through
 * Until and Page. Dispose kills everything started under the temp folder and deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Runs the built TrakrSetup.exe under mono as a user would, on the display with trayer that `./trakr.sh test` starts.
public class TrakrTests : IDisposable
{
    /// <summary>
    /// Climbs four directories from the test output folder to reach the repository root, which
    /// holds src and stubs.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/TrakrSetup.exe");
    /// <summary>
    /// Takes the first PATH directory holding a file named node; First throws when there is none,
    /// so the class cannot initialize.
    /// </summary>
    static readonly string NodeBinary = Environment.GetEnvironmentVariable("PATH").Split(':')
        .Select(d => Path.Combine(d, "node")).First(File.Exists);
    readonly string dir = Directory.CreateTempSubdirectory("trakr").FullName;
    /// <summary>
    /// The tracker listens here, and the tests expect the timesheet at this port minus 100.
    /// </summary>
    readonly int port = FreePort();
    readonly StringBuilder output = new StringBuilder(), errors = new StringBuilder();
    string site = "http://127.0.0.1:1";
    Process server, trakr;

    string Home => Path.Combine(dir, "home");
    /// <summary>
    /// Read under the lock because OutputDataReceived appends on another thread.
    /// </summary>
    string Out { get { lock (output) return output.ToString(); } }

    public void Dispose()
    {
        // pkill -f matches whole command lines, so it catches every process whose arguments
        // contain the temp folder path, such as Trakr.exe under Home or the python server for the
        // web folder.
        Run("pkill", "-f " + dir);
        trakr?.WaitForExit(10000);
        server?.Kill();
        Directory.Delete(dir, true);
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        // Binding to port 0 makes the OS choose a free port; the listener is stopped at once so
        // the program under test can bind it.
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    static string Run(string file, string args)
    {
        var pr = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
        string text = pr.StandardOutput.ReadToEnd();
        pr.WaitForExit();
        return text;
    }

    static string Page(int port)
    {
        // Any failure, such as a refused connection, returns null, so callers can poll for a
        // server coming up or going away.
        try { using (var http = new HttpClient()) return http.GetStringAsync("http://127.0.0.1:" + port).Result; }
        catch { return null; }
    }

    static bool Until(Func<bool> done)
    {
        // Up to 80 tries 250 ms apart, about 20 seconds, before giving up.
        for (int i = 0; i < 80; i++) { if (done()) return true; Thread.Sleep(250); }
        return false;
    }

    // The download site on a port of its own: stubs/site, or python's http.server on a folder.
    void Serve(string file, string args)
    {
        int p = FreePort();
        // The port is appended as the last argument; python's http.server takes it positionally.
        server = Process.Start(file, args + " " + p);
        site = "http://127.0.0.1:" + p;
        // Returns only once a TCP connection to the new server succeeds.
        Assert.True(Until(() => { try { new TcpClient("127.0.0.1", p).Dispose(); return true; } catch { return false; } }));
    }

    // This test's own archive, served with this machine's node as the runtime.
    void Archive(params string[] entries)
    {
        // Builds the layout dist/v22.23.5/win-x64/node.exe under web, matching TRAKR_NODE_DIST,
        // which is site plus /dist.
        string web = Path.Combine(dir, "web"), runtime = Path.Combine(web, "dist/v22.23.5/win-x64");
        Directory.CreateDirectory(Path.Combine(web, "download"));
        Directory.CreateDirectory(runtime);
        File.CreateSymbolicLink(Path.Combine(runtime, "node.exe"), NodeBinary);
        using (var z = ZipFile.Open(Path.Combine(web, "download/trakr-desktop.zip"), ZipArchiveMode.Create))
            foreach (var e in entries)
                using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write(e);
        Serve("python3", "-m http.server --bind 127.0.0.1 --directory " + web);
    }

    Process Trakr(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(exe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TRAKR_HOME"] = Home;
        psi.Environment["TRAKR_SITE"] = site;
        psi.Environment["TRAKR_NODE_DIST"] = site + "/dist";
        psi.Environment["TRACKER_PORT"] = port.ToString();
        // Stubs come first on PATH, so commands such as xdg-open resolve there; the tests then
        // look for "xdg-open …" lines in Trakr's output.
        psi.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + psi.Environment["PATH"];
        trakr = Process.Start(psi);
        // Handlers are attached before BeginOutputReadLine so no line is missed.
        trakr.OutputDataReceived += (o, e) => { lock (output) output.AppendLine(e.Data); };
        trakr.ErrorDataReceived += (o, e) => { lock (errors) errors.AppendLine(e.Data); };
        trakr.BeginOutputReadLine(); trakr.BeginErrorReadLine();
        return trakr;
    }

    // Installs from stubs/site, lays down behind the runtime check what the install would have left, and starts it.
    Process Tray(params string[] args)
    {
        Serve(Path.Combine(Root, "stubs/site"), "");
        // The install must finish before its output folder is filled in below.
        Trakr(Exe, "/quiet", "/noshortcuts").WaitForExit();
        File.CreateSymbolicLink(Path.Combine(Home, "runtime/node.exe"), NodeBinary);
        File.Copy(Exe, Path.Combine(Home, "Trakr.exe"));
        var pr = Trakr(Path.Combine(Home, "Trakr.exe"), args);
        // The tray counts as started once the tracker port serves a page.
        Assert.True(Until(() => Page(port) != null));
        return pr;
    }

    // A right-click on the icon at the screen's top-right corner, then Down n times and Return.
    static void Menu(int n) =>
        Run("xdotool", "sleep 1 mousemove 1012 12 click 3 sleep 1" + string.Concat(Enumerable.Repeat(" key Down", n)) + " key Return");

    [Fact]
    public void InstallUnpacksTheAppThenRefusesTheStandInRuntime()
    {
        // Only the entry under trakr/ should be unpacked, into app/; the assertion below shows
        // elsewhere/ is dropped.
        Archive("trakr/src/server.js", "elsewhere/server.js");
        var pr = Trakr(Exe, "/quiet", "/noshortcuts");
        pr.WaitForExit();
        Assert.Equal(1, pr.ExitCode);
        Assert.Contains("The Node.js runtime that was downloaded is not the one Trakr expects", errors.ToString());
        Assert.Equal("trakr/src/server.js", File.ReadAllText(Path.Combine(Home, "app/src/server.js")));
        Assert.Equal(new[] { "app/src/server.js" },
            Directory.GetFiles(Home, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Home, f)));
    }

    [Fact]
    public void InstallRefusesAnArchiveReachingOutsideTheFolder()
    {
        // The .. segments would climb from Home out into the temp folder, where evil.txt must not
        // appear.
        Archive("trakr/../../evil.txt");
        var pr = Trakr(Exe, "/quiet", "/noshortcuts");
        pr.WaitForExit();
        Assert.Equal(1, pr.ExitCode);
        Assert.Contains("would land outside the Trakr folder", errors.ToString());
        Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
    }

    [Fact]
    public void StartRunsTheProServer()
    {
        Tray("/quiet");
        Assert.Contains("Trakr Pro server", Page(port));
    }

    [Fact]
    public void StartWithoutTheRuntimeSaysNotFullyInstalled()
    {
        Directory.CreateDirectory(Home);
        File.Copy(Exe, Path.Combine(Home, "Trakr.exe"));
        var pr = Trakr(Path.Combine(Home, "Trakr.exe"), "/quiet");
        pr.WaitForExit();
        Assert.Equal(1, pr.ExitCode);
        Assert.Contains("Trakr is not fully installed here", errors.ToString());
    }

    [Fact]
    public void OpenTrakrHandsTheProServerToTheBrowser()
    {
        Tray();
        // The trailing newline keeps a longer port number from matching as a prefix.
        string link = "xdg-open http://localhost:" + port + Environment.NewLine;
        Assert.True(Until(() => Out.Contains(link) && Out.Contains("Trakr Pro server")));
        Menu(1);
        // Starting without /quiet opens the browser once, and the menu click opens it again, so
        // two occurrences split the output into three pieces.
        Assert.True(Until(() => Out.Split(link).Length == 3));
    }

    [Fact]
    public void OpenTheTimesheetStartsItAndHandsItOn()
    {
        Tray("/quiet");
        Menu(2);
        Assert.True(Until(() => Out.Contains("xdg-open http://localhost:" + (port - 100))));
        Assert.Contains("Trakr timesheet", Page(port - 100));
    }

    [Fact]
    public void CheckForUpdatesFetchesTheAppAgainThenReportsTheRefusedRuntime()
    {
        Tray("/quiet");
        string app = Path.Combine(Home, "app/src/server.js");
        File.WriteAllText(app, "changed");
        Menu(3);
        // Ctrl+C in the focused dialog copies its text; timeout keeps xclip from hanging when the
        // clipboard is empty.
        Assert.True(Until(() => Run("sh", "-c \"xdotool key ctrl+c; timeout 2 xclip -o -selection clipboard\"")
            .Contains("The update did not finish: The Node.js runtime that was downloaded is not the one Trakr expects")));
        // The update overwrote the edited file with the stub's copy before the runtime check
        // failed.
        Assert.Equal(File.ReadAllText(Path.Combine(Root, "stubs/trakr/src/server.js")), File.ReadAllText(app));
        // Return dismisses the dialog, after which the tracker must answer again.
        Run("xdotool", "key Return");
        Assert.True(Until(() => Page(port) != null));
    }

    [Fact]
    public void OpenMyTrakrFolderHandsTheAppFolderOn()
    {
        Tray("/quiet");
        Menu(4);
        Assert.True(Until(() => Out.Contains("xdg-open " + Path.Combine(Home, "app") + Environment.NewLine)));
    }

    [Fact]
    public void QuitEndsTrakrAndBothServers()
    {
        var pr = Tray("/quiet");
        Menu(2);
        Assert.True(Until(() => Page(port - 100) != null));
        Menu(5);
        // Quit must end the tray process within 20 seconds, and both the tracker and timesheet
        // ports must then stop answering.
        Assert.True(pr.WaitForExit(20000));
        Assert.True(Until(() => Page(port) == null && Page(port - 100) == null));
    }
}
