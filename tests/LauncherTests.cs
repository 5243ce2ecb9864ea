/*
 * Tests for the launcher, some run in-process and some as a separate process. AssetServer serves
 * version files and downloads over loopback HTTP and logs every name requested. In-process tests
 * run FrmMain through Application.Run while DismissingDialogs closes the message boxes and counts
 * them. Out-of-process tests copy the built launcher into a temp folder, with an ini that points
 * at the server and registry keys kept under MONO_REGISTRY_PATH. They then start it with mono and
 * read the args.txt written by the WinHero.exe client it starts. Because the tests share static
 * CustomString settings, Program.isDownloadAbort and that registry, parallel runs are disabled.
 */
using Microsoft.Win32;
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
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinHeroLauncher.Tests {
	/// <summary>
	/// The asset server: serves Files on 127.0.0.1 and records what was asked for.
	/// </summary>
	sealed class AssetServer : IDisposable {
		readonly HttpListener listener = new HttpListener();
		public readonly string Url;
		/// <summary>
		/// Keyed by the URL path without its leading slash: a request for ".../latest.zip" looks up
		/// "latest.zip".
		/// </summary>
		public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
		public readonly List<string> Requests = new List<string>();

		public AssetServer() {
			// Binding to port 0 lets the OS choose a free port, which is released again so that
			// HttpListener can claim it.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			Url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
			free.Stop();
			listener.Prefixes.Add(Url);
			listener.Start();
			// Serve re-arms this call for each request, forming a chain of accepts until Dispose.
			listener.BeginGetContext(Serve, null);
			// These defaults mean a test that overrides neither file sees version 1.0.0 for both
			// the launcher and the client.
			Files["launcher_version.json"] = Encoding.UTF8.GetBytes("{\"master_version\":{\"major\":1,\"minor\":0,\"revision\":0}}");
			Files["version.json"] = Encoding.UTF8.GetBytes("{\"StandaloneWindows64\":{\"major\":1,\"minor\":0,\"revision\":0}}");
		}

		void Serve(IAsyncResult ar) {
			HttpListenerContext c;
			try {
				c = listener.EndGetContext(ar);
			} catch (Exception) {
				return;
			}
			// The next request is accepted before this one is answered.
			listener.BeginGetContext(Serve, null);
			string name = c.Request.Url.AbsolutePath.Substring(1);
			// Callbacks may run on other threads while a test reads Requests, hence the lock.
			lock (Requests) {
				Requests.Add(name);
			}
			if (Files.TryGetValue(name, out byte[] body)) {
				c.Response.ContentLength64 = body.Length;
				c.Response.OutputStream.Write(body, 0, body.Length);
			} else {
				// Unknown names get a 404 with an empty body.
				c.Response.StatusCode = 404;
			}
			c.Response.Close();
		}

		public void Dispose() {
			listener.Close();
		}
	}

	public class LauncherTests {
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// One registry folder serves the whole class and is set in the static constructor, before
		/// any test touches Registry. Launched mono processes inherit the variable and so see the
		/// same keys.
		/// </summary>
		static readonly string RegistryPath = NewDir();

		static LauncherTests() {
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
		}

		internal static string NewDir() {
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Runs action, closing each dialog (any form but FrmMain) that opens; returns how many it closed.
		/// </summary>
		internal static int DismissingDialogs(Action action) {
			List<Form> closed = new List<Form>();
			EventHandler idle = (s, e) => {
				// FrmMain is skipped, so only message boxes and dialogs are closed; the closed
				// list keeps a dialog from being counted twice when Idle fires again before it
				// disappears.
				Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is FrmMain) && !closed.Contains(f));
				if (dialog != null) {
					closed.Add(dialog);
					dialog.Close();
				}
			};
			// Idle also fires in the message loop of a modal dialog, which is how dialogs opened
			// inside action get closed.
			Application.Idle += idle;
			try {
				action();
			} finally {
				Application.Idle -= idle;
			}
			// For example, a game update of a broken zip shows one message, so this returns 1.
			return closed.Count;
		}

		static int RunForm(FrmMain.EMODE mode) {
			return DismissingDialogs(() => {
				using (FrmMain frm = new FrmMain(mode)) {
					Application.Run(frm);
				}
			});
		}

		static string UseClientServer(string url) {
			string dir = NewDir() + "/";
			// The flag is reset because Abort returns early once it is set; the client settings
			// then point at this server and at a fresh folder.
			Program.isDownloadAbort = false;
			CustomString.ClientURL = url + "latest.zip";
			CustomString.ClientVerURL = url + "version.json";
			CustomString.ClientDirectory = dir;
			CustomString.ClientVerLocal = dir + "latest.json";
			return dir;
		}

		static byte[] Zip(string name, byte[] content) {
			// The ZipArchive must be disposed before ToArray so the archive's closing directory
			// gets written.
			MemoryStream ms = new MemoryStream();
			using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create)) {
				using (Stream s = zip.CreateEntry(name).Open()) {
					s.Write(content, 0, content.Length);
				}
			}
			return ms.ToArray();
		}

		[Fact]
		public void GameUpdate_installs_the_zip_over_the_client_and_records_the_served_version() {
			using (AssetServer server = new AssetServer()) {
				string dir = UseClientServer(server.Url);
				File.WriteAllText(dir + "WinHero.exe", "old");
				server.Files["latest.zip"] = Zip("WinHero.exe", Encoding.UTF8.GetBytes("new"));
				server.Files["version.json"] = Encoding.UTF8.GetBytes("{\"StandaloneWindows64\":{\"major\":2,\"minor\":3,\"revision\":4}}");

				// Zero dialogs means that the success path showed no message.
				Assert.Equal(0, RunForm(FrmMain.EMODE.GAMEUPDATE));
				Assert.Equal("new", File.ReadAllText(dir + "WinHero.exe"));
				Assert.Equal("2.3.4", VersionInfo.CreateFromLocalJson(dir + "latest.json").ToString());
				Assert.False(Program.isDownloadAbort);
			}
		}

		[Fact]
		public void GameUpdate_of_a_broken_zip_shows_a_message_and_records_nothing() {
			using (AssetServer server = new AssetServer()) {
				string dir = UseClientServer(server.Url);
				server.Files["latest.zip"] = Encoding.UTF8.GetBytes("no zip");

				// The one dialog is the broken-file message; the thrown exception skipped writing
				// the version file.
				Assert.Equal(1, RunForm(FrmMain.EMODE.GAMEUPDATE));
				Assert.False(File.Exists(dir + "latest.json"));
				Assert.False(Program.isDownloadAbort);
			}
		}

		[Fact]
		public void Stop_aborts_the_download() {
			// This port accepts connections but never answers, so the download stays in progress
			// until Stop is clicked.
			TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			UseClientServer("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
			EventHandler stop = (s, e) => {
				FrmMain frm = Application.OpenForms.OfType<FrmMain>().FirstOrDefault();
				// Waiting for this message ensures the click lands after StartDownload has created
				// the download.
				if (frm != null && frm.Controls.OfType<Label>().Single().Text == CustomString.Msg_ClientDownliading) {
					frm.Controls.OfType<Button>().Single().PerformClick();
				}
			};
			Application.Idle += stop;
			try {
				// The one dialog is the abort message.
				Assert.Equal(1, RunForm(FrmMain.EMODE.GAMEUPDATE));
				Assert.True(Program.isDownloadAbort);
			} finally {
				Application.Idle -= stop;
				silent.Stop();
			}
		}

		[Fact]
		public void InstallLauncher_copies_the_launcher_and_registers_the_uri_scheme() {
			Configure config = new Configure { ClientInstallFolder = NewDir() };
			config.InstallLauncher();
			string installed = config.ClientInstallFolder + "/" + Path.GetFileName(Application.ExecutablePath);

			Assert.True(File.Exists(installed));
			Assert.True(new Configure().ReadRegist());
			Assert.Equal(installed, Configure.Instance.RegistLaunchPath);
		}

		[Fact]
		public void Install_cancelled_gives_no_folder() {
			using (FrmMain frm = new FrmMain(FrmMain.EMODE.INSTALL)) {
				// The closed folder dialog counts as one, and cancelling leaves DialogResult other
				// than OK.
				Assert.Equal(1, DismissingDialogs(() => Application.Run(frm)));
				Assert.NotEqual(DialogResult.OK, frm.DialogResult);
			}
		}

		[Fact]
		public void Versions_decide_the_update() {
			MetaVersionInfo served = MetaVersionInfo.CreateFromJson("{\"StandaloneWindows64\":{\"major\":1,\"minor\":2,\"revision\":0}}");
			// A default VersionInfo compares lower than the served 1.2.0.
			Assert.True(new VersionInfo().CompareTo(served) < 0);
			Assert.Equal(0, VersionInfo.CreateFromJson("{\"master_version\":{\"major\":1,\"minor\":2,\"revision\":0}}").CompareTo(served));
			// Minor numbers compare as numbers, not text: 10 > 2, so 1.10.0 is newer than 1.2.0.
			Assert.True(VersionInfo.CreateFromJson("{\"master_version\":{\"major\":1,\"minor\":10,\"revision\":0}}").CompareTo(served) > 0);
			Assert.Null(VersionInfo.CreateFromJson("<html>"));
			Assert.Null(MetaVersionInfo.CreateFromJson("<html>"));
		}

		/// <summary>
		/// A launcher folder as an install leaves it, registered, with an ini that points at server.
		/// </summary>
		static string InstalledLauncher(AssetServer server) {
			string dir = NewDir();
			File.Copy(Path.Combine(Bin, "WinHeroLauncher.exe"), dir + "/WinHeroLauncher.exe");
			// Every download and version URL in the ini points at this server.
			File.WriteAllText(dir + "/WinHeroLauncher.ini", "[Generic]\nLauncherVerURL=" + server.Url + "launcher_version.json\nClientVerURL="
				+ server.Url + "version.json\nClientURL=" + server.Url + "latest.zip\nLuncherURL=" + server.Url + "winheroLauncher.exe\n");
			using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"winherozh\shell\open\command")) {
				// The URI scheme handler: the launcher path followed by the quoted URI.
				key.SetValue(null, "\"" + dir + "/WinHeroLauncher.exe\" \"%1\"");
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\winherozh")) {
				key.SetValue("DisplayName", "winhero");
			}
			return dir;
		}

		static Process Launch(string dir, string arg) {
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + dir + "/WinHeroLauncher.exe\" " + arg) { UseShellExecute = false };
			// Preloads the kernel32.so from the test bin folder into the mono process.
			psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "kernel32.so");
			Process p = Process.Start(psi);
			// Fails if the launcher has not exited within 60 seconds.
			Assert.True(p.WaitForExit(60000));
			return p;
		}

		/// <summary>
		/// What the stand-in client wrote once it has run: it may end after the launcher.
		/// </summary>
		static string[] ClientArgs(string dir) {
			// Waits up to 100 × 100 ms = 10 s until args.txt exists and no WinHero process
			// remains, since the client may still be running after the launcher has ended.
			for (int i = 0; i < 100 && (!File.Exists(dir + "/args.txt") || Process.GetProcessesByName("WinHero").Length > 0); i++) {
				Thread.Sleep(100);
			}
			return File.ReadAllLines(dir + "/args.txt");
		}

		[Fact]
		public void Login_token_starts_the_downloaded_client() {
			using (AssetServer server = new AssetServer()) {
				// The served zip holds the WinHero.exe built with the tests, so running the
				// installed client records its arguments.
				server.Files["latest.zip"] = Zip("WinHero.exe", File.ReadAllBytes(Path.Combine(Bin, "WinHero.exe")));
				string dir = InstalledLauncher(server);

				Launch(dir, "winherozh:a%2Bb%3D%3D%20c");
				// The token is percent-decoded: %2B gives +, %3D gives = and %20 a space.
				Assert.Equal(new[] { "--custom_login_token", "a+b== c" }, ClientArgs(dir));
			}
		}

		[Fact]
		public void Newer_launcher_replaces_itself_and_restarts_with_pid_and_arguments() {
			using (AssetServer server = new AssetServer()) {
				// the stand-in client as the new launcher: it writes the arguments it gets
				byte[] served = File.ReadAllBytes(Path.Combine(Bin, "WinHero.exe"));
				server.Files["winheroLauncher.exe"] = served;
				// Serving 1.0.1 instead of the default 1.0.0 makes the launcher take its
				// self-update path.
				server.Files["launcher_version.json"] = Encoding.UTF8.GetBytes("{\"master_version\":{\"major\":1,\"minor\":0,\"revision\":1}}");
				string dir = InstalledLauncher(server);

				Process old = Launch(dir, "winherozh:x");
				// The replacement receives -pid with the old process's id, followed by the
				// original argument.
				Assert.Equal(new[] { "-pid", old.Id.ToString(), "winherozh:x" }, ClientArgs(dir));
				Assert.Equal(served, File.ReadAllBytes(dir + "/WinHeroLauncher.exe"));
			}
		}

		[Fact]
		public void Launcher_ends_at_once_on_a_foreign_argument_or_while_the_client_runs() {
			using (AssetServer server = new AssetServer()) {
				string dir = InstalledLauncher(server);
				// An argument outside the registered scheme; the launcher should end without
				// contacting the server.
				Launch(dir, "http://example/");

				// A copy of sleep named WinHero keeps a process by that name running while the
				// launcher starts.
				File.Copy("/bin/sleep", dir + "/WinHero");
				using (Process client = Process.Start(dir + "/WinHero", "60")) {
					Launch(dir, "winherozh:x");
					client.Kill();
				}
				// Neither launch made any request.
				Assert.Empty(server.Requests);
			}
		}

		[Fact]
		public void Unreg_removes_the_registration_and_writes_a_bat_that_deletes_the_folder() {
			using (AssetServer server = new AssetServer()) {
				string dir = InstalledLauncher(server);

				Launch(dir, "-unreg");
				Assert.False(Directory.Exists(RegistryPath + "/ClassesRoot/winherozh"));
				Assert.False(Directory.Exists(RegistryPath + "/LocalMachine/software/microsoft/windows/currentversion/uninstall/winherozh"));
				// The batch file waits 2 seconds and then removes the install folder.
				Assert.Equal("@timeout /t 2\r\n@rd /s /q \"" + dir + "/\"", File.ReadAllText(dir + "/uninstall.bat"));
			}
		}
	}
}
