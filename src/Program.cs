/*
 * Acts as both the installer and the launcher for a desktop app that runs a Node.js server behind
 * a tray icon. Main compares the running executable with the installed copy under Home. Run from
 * anywhere else, it downloads the app zip and a pinned node.exe, copies itself into Home, adds
 * shortcuts and starts the installed copy. Run from Home, it calls Run. Run starts the server on
 * Port under a per-port mutex, then keeps a Windows Forms message loop alive for the tray menu,
 * which can open pages, start a second server 100 ports lower, or update. Home, Port, Site and
 * NodeDist are set once in Main before anything reads them, and the server and sheet handles are
 * shared by the tray handlers, Update and the exit handler.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

static class Program
{
    // The site this was downloaded from, and the runtime it ships with.
    // TRAKR_SITE overrides the site for testing.
    static string Site = "https://www.apphost.example";
    static string NodeDist = "https://nodejs.org/dist";   // TRAKR_NODE_DIST overrides it for testing

    // These are pinned on purpose. Trakr does not install whatever node.js.org says
    // today, it installs the one these digests were taken from.
    const string NodeVersion = "v22.23.5";
    /// <summary>
    /// Lowercase hex SHA-256 digests of node.exe, in the same form Sha256 returns; if NodeVersion
    /// changes without these, every download fails the check in GetNode.
    /// </summary>
    const string NodeX64     = "247e9693d316da9857e44990e5e11709f596f18112251b8026ec6eed80bdf38a";
    const string NodeArm64   = "c2eaa48231229b966bfef21554df203221862a9fc94ec2a6908aad5eaa6c0ba0";

    /// <summary>
    /// Set in Main before any other method runs; App and Node are built from it on each read.
    /// </summary>
    static string Home;            // where the app and the runtime live
    static int Port = 8300;        // the Pro server; the timesheet is 100 lower
    /// <summary>
    /// server is the process started with --pro on Port, and sheet is the one on Port - 100; sheet
    /// stays null until the tray menu first asks for it.
    /// </summary>
    static Process server, sheet;
    static NotifyIcon tray;

    static string App { get { return Path.Combine(Home, "app"); } }
    static string Node { get { return Path.Combine(Home, "runtime", "node.exe"); } }

    [STAThread]
    static void Main(string[] args)
    {
        // Forces TLS 1.2 for the WebClient downloads in GetApp and GetNode, before any request is
        // made.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

        Home = Environment.GetEnvironmentVariable("TRAKR_HOME")
               ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Trakr");
        Site = (Environment.GetEnvironmentVariable("TRAKR_SITE") ?? Site).TrimEnd('/');
        NodeDist = (Environment.GetEnvironmentVariable("TRAKR_NODE_DIST") ?? NodeDist).TrimEnd('/');
        // If TRACKER_PORT is missing or not an integer, Port stays 8300; with TRACKER_PORT=9000
        // the server uses 9000 and the timesheet 8900.
        int p; if (int.TryParse(Environment.GetEnvironmentVariable("TRACKER_PORT"), out p)) Port = p;

        // /quiet skips the install prompt, the browser auto-open and the welcome balloon, sends
        // errors to stderr with exit code 1, and is passed on to the installed copy.
        bool quiet = Array.IndexOf(args, "/quiet") >= 0;
        Application.EnableVisualStyles();

        try
        {
            // Both paths go through GetFullPath and are compared case-insensitively, so relative
            // parts or different casing still count as the installed location.
            string me = Path.GetFullPath(Application.ExecutablePath);
            string installed = Path.Combine(Home, "Trakr.exe");

            // Run from anywhere else, this is the installer and it installs.
            if (!string.Equals(me, Path.GetFullPath(installed), StringComparison.OrdinalIgnoreCase))
            {
                if (!quiet && MessageBox.Show(
                    "Install Trakr on this computer?\n\n"
                    + "It goes in:\n" + Home + "\n\n"
                    + "Setup downloads the app (under 1 MB) from apphost.example and the Node.js runtime it runs on "
                    + "(about 85 MB) from nodejs.org. Nothing else is installed, and no administrator rights are needed.",
                    "Trakr setup", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                    return;

                // Install runs on a worker thread behind the progress dialog, and any exception is
                // rethrown here into the catch below, so shortcuts and the launch only follow a
                // finished install.
                WithProgress("Installing Trakr", say => Install(me, installed, say));
                if (Array.IndexOf(args, "/noshortcuts") < 0) Shortcuts(installed);
                // Hands over to the installed copy, which takes the Run path, and this process
                // then exits.
                Process.Start(new ProcessStartInfo(installed, quiet ? "/quiet" : "") { UseShellExecute = false, WorkingDirectory = Home });
                return;
            }

            // Already installed, just run it.
            Run(quiet);
        }
        catch (Exception ex)
        {
            if (quiet) { Console.Error.WriteLine(ex.Message); Environment.ExitCode = 1; }
            else MessageBox.Show(ex.Message, "Trakr", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------------------------------------------------------- install

    static void Install(string me, string installed, Action<string> say)
    {
        Directory.CreateDirectory(Home);
        // Running copies are stopped first so the extracted files and node.exe can be overwritten.
        StopRunning(installed);

        say("Getting Trakr…");
        GetApp();
        say("Getting the Node.js runtime (about 85 MB, once)…");
        GetNode();
        say("Finishing…");
        // Copying the setup executable last means Trakr.exe only appears in Home after both
        // downloads succeed.
        File.Copy(me, installed, true);
    }

    static void GetApp()
    {
        // The download goes to a .part file beside App rather than into it, and is deleted only
        // after every entry has been extracted.
        string zip = Path.Combine(Home, "app.zip.part");
        using (var wc = new WebClient())
            wc.DownloadFile(Site + "/download/trakr-desktop.zip", zip);

        string root = Path.GetFullPath(App) + Path.DirectorySeparatorChar;
        using (var z = ZipFile.OpenRead(zip))
        {
            foreach (var e in z.Entries)
            {
                string name = e.FullName.Replace('\\', '/');
                // Only files under the zip's top-level trakr/ folder are taken; directory entries
                // are skipped because CreateDirectory below makes each file's folder.
                if (!name.StartsWith("trakr/") || name.EndsWith("/")) continue;
                string dest = Path.GetFullPath(Path.Combine(App, name.Substring(6).Replace('/', Path.DirectorySeparatorChar)));
                // root ends with a separator, so a sibling folder such as app2 is rejected, and so
                // is any ../ that escapes App.
                if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("The download holds a file that would land outside the Trakr folder. Nothing was installed.");
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                // Existing files are overwritten; files already in App that are not in the zip are
                // left in place.
                e.ExtractToFile(dest, true);
            }
        }
        File.Delete(zip);
    }

    static string Arch()
    {
        // PROCESSOR_ARCHITEW6432 holds the real architecture when a 32-bit process runs on 64-bit
        // Windows, so it is read first; anything but ARM64, including unset, maps to x64.
        string a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "";
        return a.ToUpperInvariant() == "ARM64" ? "arm64" : "x64";
    }

    static string Sha256(string path)
    {
        using (var h = SHA256.Create())
        using (var s = File.OpenRead(path))
            return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    static void GetNode()
    {
        string arch = Arch();
        string expected = arch == "arm64" ? NodeArm64 : NodeX64;

        // An existing node.exe with the expected digest is kept, so reinstalls and updates skip
        // the large download.
        if (File.Exists(Node) && Sha256(Node) == expected) return;

        Directory.CreateDirectory(Path.GetDirectoryName(Node));
        string tmp = Node + ".part";
        using (var wc = new WebClient())
            wc.DownloadFile(NodeDist + "/" + NodeVersion + "/win-" + arch + "/node.exe", tmp);

        string got = Sha256(tmp);
        // On a mismatch only the .part file is deleted, and any runtime already installed stays as
        // it was.
        if (got != expected)
        {
            File.Delete(tmp);
            throw new Exception("The Node.js runtime that was downloaded is not the one Trakr expects, so it was deleted "
                + "and nothing was run.\n\nExpected " + expected + "\nGot      " + got);
        }

        // File.Move does not overwrite, so the old runtime is deleted first, and only once the new
        // one has passed the digest check.
        if (File.Exists(Node)) File.Delete(Node);
        File.Move(tmp, Node);
    }

    // An already-installed Trakr holds its files open, so the upgrade has to let go of them first.
    static void StopRunning(string installed)
    {
        // Processes are matched by name and then filtered by executable path under Home, so node
        // processes from other folders are left running.
        foreach (var pr in Process.GetProcessesByName("Trakr").Concat(Process.GetProcessesByName("node")))
        {
            try
            {
                // Reading MainModule can throw for processes this user cannot inspect; the empty
                // catch skips those.
                string file = pr.MainModule.FileName;
                if (pr.Id == Process.GetCurrentProcess().Id) continue;
                // Waits up to 5 seconds for each killed process to exit and release its files.
                if (file.StartsWith(Home, StringComparison.OrdinalIgnoreCase)) { pr.Kill(); pr.WaitForExit(5000); }
            }
            catch { }
        }
    }

    static void Shortcuts(string target)
    {
        try
        {
            // Uses the WScript.Shell COM object to write .lnk files; any failure leaves the
            // install without shortcuts but does not stop it.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            foreach (string dir in new[] {
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) })
            {
                dynamic link = shell.CreateShortcut(Path.Combine(dir, "Trakr.lnk"));
                link.TargetPath = target;
                link.WorkingDirectory = Home;
                link.Description = "Trakr";
                link.Save();
            }
        }
        catch { }
    }

    // ---------------------------------------------------------------- run

    static void Run(bool quiet)
    {
        bool created;
        // The mutex name includes Port, so copies on different ports run side by side, while a
        // second start on the same port only opens the browser and returns.
        using (var single = new Mutex(true, "Trakr-" + Port, out created))
        {
            if (!created) { Open(Port); return; }     // already running, just show it

            if (!File.Exists(Node) || !File.Exists(Path.Combine(App, "src", "server.js")))
                throw new Exception("Trakr is not fully installed here. Run TrakrSetup.exe again.");

            server = Start("--pro", Port);

            tray = new NotifyIcon { Icon = Mark(), Text = "Trakr", Visible = true };
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Trakr", null, (o, e) => Open(Port));
            menu.Items.Add("Open the timesheet", null, (o, e) =>
            {
                // The timesheet server starts on first use, and again if it has exited; Wait can
                // block the UI thread for about 15 seconds before the page opens.
                if (sheet == null || sheet.HasExited) { sheet = Start("", Port - 100); Wait(Port - 100); }
                Open(Port - 100);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Check for updates", null, (o, e) => Update());
            menu.Items.Add("Open my Trakr folder", null, (o, e) => Open(App));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit Trakr", null, (o, e) => Application.Exit());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (o, e) => Open(Port);

            // Wait polls up to 60 times with 250 ms between tries, about 15 seconds in all.
            bool up = Wait(Port);
            if (!up) tray.ShowBalloonTip(8000, "Trakr", "Trakr did not start. Another program may be using port " + Port + ".", ToolTipIcon.Warning);
            else if (!quiet) Open(Port);

            if (up && !quiet)
                tray.ShowBalloonTip(4000, "Trakr is running", "It lives here in the tray. Right-click for the menu.", ToolTipIcon.Info);

            // Both servers are killed when the message loop ends, and hiding the icon clears it
            // from the tray at once.
            Application.ApplicationExit += (o, e) =>
            {
                Stop(server); Stop(sheet);
                tray.Visible = false;
            };
            // Runs with no main form until Quit calls Application.Exit; the mutex is released when
            // the using block ends afterwards.
            Application.Run();
        }
    }

    static Process Start(string flag, int port)
    {
        // Trim drops the trailing space when flag is empty, giving plain src/server.js for the
        // timesheet.
        var psi = new ProcessStartInfo(Node, ("src/server.js " + flag).Trim())
        {
            WorkingDirectory = App, UseShellExecute = false, CreateNoWindow = true,
        };
        // The port reaches the child through its TRACKER_PORT environment variable, not the
        // command line.
        psi.EnvironmentVariables["TRACKER_PORT"] = port.ToString();
        return Process.Start(psi);
    }

    /// <summary>
    /// Does nothing for a null or already exited process and ignores errors from Kill.
    /// </summary>
    static void Stop(Process pr) { try { if (pr != null && !pr.HasExited) pr.Kill(); } catch { } }

    static bool Wait(int port)
    {
        for (int i = 0; i < 60; i++)
        {
            // A successful TCP connect on loopback counts as up; each refused attempt sleeps 250
            // ms.
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
            catch { Thread.Sleep(250); }
        }
        return false;
    }

    static void Open(int port) { Open("http://localhost:" + port); }

    // Mono on Linux hands neither a link nor a folder to the desktop, so there it goes to xdg-open.
    static void Open(string what)
    {
        // The target is wrapped in quotes so a folder path with spaces reaches xdg-open as one
        // argument.
        if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + what + "\"");
        else Process.Start(what);
    }

    // ---------------------------------------------------------------- update

    static void Update()
    {
        try
        {
            // Both servers are stopped first so the files under App and node.exe can be replaced,
            // and the timesheet is not restarted until the menu asks for it again.
            Stop(server); Stop(sheet);
            WithProgress("Updating Trakr", say => { say("Getting the latest Trakr…"); GetApp(); GetNode(); });
            server = Start("--pro", Port);
            Wait(Port);
            tray.ShowBalloonTip(4000, "Trakr", "Trakr is up to date.", ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            MessageBox.Show("The update did not finish: " + ex.Message + "\n\nYour records are untouched.", "Trakr",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Bring the old one back so the tray is never empty.
            if (server == null || server.HasExited) server = Start("--pro", Port);
        }
    }

    // ---------------------------------------------------------------- ui

    static void WithProgress(string title, Action<Action<string>> work)
    {
        var f = new Form { Text = title, Width = 430, Height = 150, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, ControlBox = false };
        var msg = new Label { Left = 20, Top = 22, Width = 380, Height = 24, Text = "Starting…" };
        var bar = new ProgressBar { Left = 20, Top = 56, Width = 380, Height = 16, Style = ProgressBarStyle.Marquee };
        f.Controls.Add(msg); f.Controls.Add(bar);

        Exception failed = null;
        // Work starts only once the dialog is shown, so BeginInvoke has a window handle to post
        // to; label updates and the final Close are marshalled back to the UI thread.
        f.Shown += (o, e) => new Thread(() =>
        {
            try { work(s => f.BeginInvoke(new Action(() => msg.Text = s))); }
            catch (Exception ex) { failed = ex; }
            f.BeginInvoke(new Action(() => f.Close()));
        }) { IsBackground = true }.Start();
        f.ShowDialog();
        // The worker's exception is rethrown on the caller's thread after the dialog closes, so
        // callers handle it as if the work had run inline.
        if (failed != null) throw failed;
    }

    static Icon Mark()
    {
        // Draws a dark disc with a smaller cream dot in its centre on a transparent 32x32 bitmap
        // and turns it into the tray icon.
        var b = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(b))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (var dark = new SolidBrush(Color.FromArgb(0x1f, 0x5c, 0x3d))) g.FillEllipse(dark, 1, 1, 30, 30);
            using (var cream = new SolidBrush(Color.FromArgb(0xf6, 0xc1, 0x77))) g.FillEllipse(cream, 11, 11, 10, 10);
        }
        return Icon.FromHandle(b.GetHicon());
    }
}
