/*
 * Shared base for the updater tests. Each instance starts an HttpListener on a free loopback port
 * that serves files under Root and records every requested path. It also points the settings at
 * that server and at a fresh Installation folder. Tests lay out files with WriteInstallation,
 * ServeUpdate and Zip, then call Start, which runs the program in a separate mono process and
 * copies back the user settings it saved. LauncherRecord then reads what the launcher wrote when
 * it was started. Settings.Default is shared by all tests, so the constructor resets it for each
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CyteRa.Properties;
using Xunit;

// The tests share Properties.Settings.Default.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyteRa.Tests
{
    // Each test's own update server (a static file server on loopback over Root, with the HttpServer
    // setting pointed at it), installation folder and settings, and the program's start.
    public abstract class Harness : IDisposable
    {
        /// <summary>
        /// Root is the server's document root: a request for /a/b.txt is answered from
        /// Root/a/b.txt.
        /// </summary>
        protected readonly string Root = NewFolder();
        protected readonly string Installation = NewFolder();
        /// <summary>
        /// Requests is written on the server thread and read by tests; Serve locks on it when
        /// adding.
        /// </summary>
        protected readonly List<string> Requests = new List<string>();
        /// <summary>
        /// home is given to the child process as HOME, so the user.config it saves lands in a
        /// folder unique to this test, where Start searches for it.
        /// </summary>
        private readonly string home = NewFolder();
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Lazy, so the launcher is compiled with mcs at most once per test process, on the first
        /// WriteInstallation, and the one exe is reused by all tests.
        /// </summary>
        private static readonly Lazy<string> launcherStandIn = new Lazy<string>(CompileLauncher);

        protected Harness()
        {
            // The port comes from FreePort. The prefix ends with a slash, as HttpListener prefixes
            // require.
            string url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // Serve runs on a background thread, so its blocking GetContext does not keep the test
            // process alive. Dispose closes the listener to end it.
            new Thread(Serve) { IsBackground = true }.Start();

            // HttpServer is set through the indexer. Start forwards it to the child separately,
            // after the user settings.
            Settings.Default["HttpServer"] = url;
            Settings.Default.InstallationFolder = Installation;
            // The subfolder settings are derived from Installation, and FirstRun is false, so by
            // default each test starts from an existing install on the update path.
            Settings.Default.CompleteLauncherSubFolder = KFileManager.GetLauncherSubFolderFromRoot(Installation);
            Settings.Default.CompleteGameSubFolder = KFileManager.GetGameSubFolderFromRoot(Installation);
            Settings.Default.FirstRun = false;
        }

        public void Dispose()
        {
            listener.Close();
        }

        protected static string NewFolder()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) gives each folder a unique name
            // under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), "updater-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        protected static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free loopback port. It is read back from
            // LocalEndpoint, then released by Stop.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, which ends the loop and the
                // thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // Only the leading slash is dropped: /served.txt becomes served.txt, which is both
                // recorded and combined with Root.
                string name = context.Request.Url.AbsolutePath.TrimStart('/');
                lock (Requests) Requests.Add(name);
                string path = Path.Combine(Root, name);
                // A missing file is answered with 404 and an empty body. The download test relies
                // on this to see a failure.
                if (File.Exists(path))
                {
                    byte[] data = File.ReadAllBytes(path);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                else
                    context.Response.StatusCode = 404;
                // The response is closed on both branches, so no client is left waiting on an open
                // request.
                context.Response.Close();
            }
        }

        // Runs the program's start with these arguments in its own process (HostProgram) with this
        // test's settings, until it exits. Returns the messages of the message boxes it showed, in
        // order, and sets the user-scoped settings that it saved.
        protected List<string> Start(params string[] args)
        {
            // The arguments are the test assembly's path (run by mono), name=value for each user
            // setting and then HttpServer, a "--" marker, and finally args. Each is wrapped in
            // double quotes so values with spaces stay whole.
            ProcessStartInfo info = new ProcessStartInfo("mono");
            info.Arguments = string.Join(" ", new[] { new Uri(typeof(Harness).Assembly.CodeBase).LocalPath }
                .Concat(UserSettings.Select(name => name + "=" + Settings.Default[name]))
                .Concat(new[] { "HttpServer=" + Settings.Default.HttpServer, "--" }).Concat(args)
                .Select(arg => "\"" + arg + "\""));
            // The child saves its user settings under this per-test HOME, not the real one.
            info.EnvironmentVariables["HOME"] = home;
            info.UseShellExecute = false;
            // Both streams are redirected so the asynchronous handlers below receive every line.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            List<string> messages = new List<string>();
            StringBuilder errors = new StringBuilder();
            using (Process host = new Process())
            {
                host.StartInfo = info;
                host.OutputDataReceived += (sender, e) =>
                {
                    // Lines starting with HostProgram.Message are message box texts whose newlines
                    // were written as \n. For example, "message: a\nb" becomes "a", a newline,
                    // then "b". Every other line, including the null at end of stream, goes to
                    // errors.
                    if (e.Data != null && e.Data.StartsWith(HostProgram.Message))
                        lock (messages) messages.Add(e.Data.Substring(HostProgram.Message.Length).Replace("\\n", "\n"));
                    else
                        lock (errors) errors.AppendLine(e.Data);
                };
                host.ErrorDataReceived += (sender, e) => { lock (errors) errors.AppendLine(e.Data); };
                host.Start();
                host.BeginOutputReadLine();
                host.BeginErrorReadLine();
                // The wait lasts up to 60 seconds. A timeout is accepted only if Mono's native
                // crash report appeared; otherwise the assertion fails and lists the messages seen
                // so far.
                if (!host.WaitForExit(60000))
                {
                    // Mono's report of that abort (below), on its output, can hang: end it.
                    lock (errors) Assert.True(errors.ToString().Contains("Native Crash Reporting"), "the program did not exit: " + string.Join(", ", messages));
                    host.Kill();
                }
                // The wait without a timeout also lets the redirected output handlers drain after
                // Kill or a normal exit.
                host.WaitForExit();
            }
            // Under Mono, the program may abort in libgdiplus as its worker thread closes the form;
            // a managed exception is the program's own fault.
            Assert.DoesNotContain("Unhandled Exception", errors.ToString());

            // SingleOrDefault expects at most one user.config under home. If there is none, the
            // child saved nothing and the settings keep the values they had before Start.
            string saved = Directory.GetFiles(home, "user.config", SearchOption.AllDirectories).SingleOrDefault();
            if (saved != null)
                foreach (XElement setting in XDocument.Load(saved).Descendants("setting"))
                {
                    string name = (string)setting.Attribute("name"), value = setting.Element("value").Value.Trim();
                    // FirstRun alone is parsed as a bool; every other saved setting, whatever its
                    // name, is stored as a string.
                    Settings.Default[name] = name == "FirstRun" ? (object)bool.Parse(value) : value;
                }
            return messages;
        }

        /// <summary>
        /// These user-scoped settings are passed to the child. FirstRun is the one that HostProgram
        /// and Start parse as a bool.
        /// </summary>
        internal static readonly string[] UserSettings = { "InstallationFolder", "CompleteLauncherSubFolder", "CompleteGameSubFolder", "FirstRun" };

        // Writes an installation's layout under root: the launcher stand-in and the client's two files.
        protected static void WriteInstallation(string root)
        {
            // The layout is root/LauncherSubFolder with LauncherExe and KSGMLauncherInFolder,
            // whose Paks and Binaries folders hold the pak file and the client exe. These are the
            // three files CheckInstallationFolder needs.
            string launcher = Path.Combine(root, Settings.Default.LauncherSubFolder);
            string client = Path.Combine(launcher, Settings.Default.KSGMLauncherInFolder);
            Directory.CreateDirectory(Path.Combine(client, Settings.Default.KSGMLauncherPaksFolder));
            Directory.CreateDirectory(Path.Combine(client, Settings.Default.KSGMLauncherBinariesFolder));
            // File.Copy throws if the target exists, so each root can be laid out only once.
            File.Copy(launcherStandIn.Value, Path.Combine(launcher, Settings.Default.LauncherExe));
            File.WriteAllText(Path.Combine(client, Settings.Default.KSGMLauncherPaksFolder, Settings.Default.KSGMLauncherPakFile), "pak 1");
            File.WriteAllText(Path.Combine(client, Settings.Default.KSGMLauncherBinariesFolder, Settings.Default.KSGMLauncherBinariesExe), "exe 1");
        }

        // Serves a manifest of this version and product, with a launcher update (a plain file and a
        // folder) and a game update (a file in a folder).
        protected void ServeUpdate(int version, string product)
        {
            // The archives and the manifest go under Root/UrlUpdates, so the server answers them
            // at HttpServer + UrlUpdates + file name.
            string updates = Path.Combine(Root, Settings.Default.UrlUpdates);
            string content = NewFolder();
            string launcherUpdate = Path.Combine(content, "launcher_update");
            Directory.CreateDirectory(Path.Combine(launcherUpdate, "Client", "Paks"));
            File.WriteAllText(Path.Combine(launcherUpdate, "readme.txt"), "readme 2");
            File.WriteAllText(Path.Combine(launcherUpdate, "Client", "Paks", "Extra.pak"), "pak 2");
            string gameUpdate = Path.Combine(content, "game_update");
            Directory.CreateDirectory(Path.Combine(gameUpdate, "Content"));
            File.WriteAllText(Path.Combine(gameUpdate, "Content", "data.txt"), "data 2");
            // With includeFolder true, launcher_update/ and game_update/ become the archives' top
            // folders, matching the manifest's updatefolder and KSGMupdatefolder.
            Zip(launcherUpdate, Path.Combine(updates, "launcher_update.zip"), true);
            Zip(gameUpdate, Path.Combine(updates, "game_update.zip"), true);
            File.WriteAllText(Path.Combine(updates, Settings.Default.JsonUpdateFile), "{ \"product\": \"" + product
                + "\", \"company\": \"" + Settings.Default.CompanyKey + "\", \"version\": " + version
                + ", \"files\": [ \"readme.txt\", \"Client/Paks/*\" ], \"updatedate\": \"2026-12-01T00:00:00\""
                + ", \"updatefile\": \"launcher_update.zip\", \"updatefolder\": \"launcher_update\""
                + ", \"KSGMfiles\": [ \"Content/data.txt\" ], \"KSGMupdatefile\": \"game_update.zip\""
                + ", \"KSGMupdatefolder\": \"game_update\" }");
        }

        protected string InLauncher(params string[] names)
        {
            // For example, InLauncher("Client", "Paks", "Extra.pak") gives
            // Installation/LauncherSubFolder/Client/Paks/Extra.pak.
            return Path.Combine(Installation, Settings.Default.LauncherSubFolder, Path.Combine(names));
        }

        // Zips folder, with the folder itself as the top of the archive when includeFolder is set.
        protected static void Zip(string folder, string zip, bool includeFolder)
        {
            // The archive's folder is created first, because CreateFromDirectory does not create
            // it.
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.Optimal, includeFolder);
        }

        // The launcher stand-in's record of its starts, waiting up to that many seconds for it.
        protected string LauncherRecord(int seconds = 10)
        {
            string record = Path.Combine(Installation, Settings.Default.LauncherSubFolder, "launcher-record.txt");
            // Polls every 100 ms, so seconds = 10 allows up to 100 checks. The extra 200 ms gives
            // a write in progress time to finish.
            for (int i = 0; i < seconds * 10 && !File.Exists(record); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.Exists(record) ? File.ReadAllText(record) : null;
        }

        private static string CompileLauncher()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries' folder until it finds stubs/Launcher.cs.
            // TrimEnd('/') makes GetDirectoryName drop a whole segment, not just a trailing slash.
            while (!File.Exists(Path.Combine(folder, "stubs", "Launcher.cs")))
                folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            string exe = Path.Combine(NewFolder(), "Launcher.exe");
            // mcs writes Launcher.exe into a fresh folder. The method waits for the compiler, then
            // returns the exe's path for WriteInstallation to copy.
            using (Process mcs = Process.Start("mcs", "-nologo -out:" + exe + " " + Path.Combine(folder, "stubs", "Launcher.cs")))
                mcs.WaitForExit();
            return exe;
        }
    }
}
