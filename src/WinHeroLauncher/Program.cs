/*
 * Launcher entry point. It exits if the game client is running, then installs, updates itself or
 * the game, and finally starts the client with a login token taken from the URI. Order matters:
 * the ini strings are loaded, then Configure is created, which sets the Instance that
 * ParseCommandLine reads. After that come the registry read, argument parsing, waiting for a
 * parent process and the single-instance mutex. Each step that needs administrator rights
 * relaunches elevated with "-pid <id>" plus the original arguments and returns; the elevated copy
 * waits for the original to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace WinHeroLauncher {
	static class Program {
		private enum ERunType {
			Normal,
			RegistReg,
			RegistRemove,
			SelfUpdate
		}
		private class CommandParam {
			public bool isReboot;
			public int pid;
			public bool isRegist;
			public bool isUnregist;
			public bool isUpdate;
			public string loginToken;

			public bool isLoginToken { get { return loginToken != null; } }
		}

		public const string SCM_FILE = "scm";
		public static bool isDownloadAbort;




		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main() {
			// Exits when any process has the client executable's name.
			if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(CustomString.ClientExecute)).Length > 0) {
				return;
			}
			// Relative paths such as ClientDirectory and CLRPlugin.dll resolve against the
			// executable's folder, whatever folder the URI launch started in.
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
			CustomString.UpdateInit();

			Configure config = new Configure();
			config.ReadRegist();
			CommandParam param = ParseCommandLine(Environment.GetCommandLineArgs());
			// Null means an unrecognised positional argument, or -pid without a number.
			if (param == null) {
				return;
			}
			if (param.isReboot) {
				// 再起動の場合は親プロセスが終了するのを待つ。
				try {
					while (true) {   // 無限ループ
						Process p = Process.GetProcessById(param.pid);
						if (p == null) {   // もし見つからなかったら
							break;  // ループを抜け出す
						}
						Thread.Sleep(100);
					}
				} catch (Exception) {
					// pid指定がプロセス(Launcher)として見つからなかった場合例外になるのでcatch
					// 0.2〜秒待つと親プロセスがいなくなる。
				}
			}

			// Taken only after waiting for the parent, which may still hold the mutex while it
			// runs.
			Mutex m = new Mutex(true, "P5)wF.C&@", out bool createdNew);
			if (!createdNew) {
				return;
			}

			if (param.isUnregist) {
				config.Unregist();
				return;
			}

			// Register uri scheme
			if (string.IsNullOrEmpty(config.RegistLaunchPath)) {
				if (!Configure.IsAdministrator()) {
					Configure.Runasadmin(Configure.GetProcessArg());
					return;
				}
				using (FrmMain frm = new FrmMain(FrmMain.EMODE.INSTALL)) {
					Application.Run(frm);
					if (frm.DialogResult != DialogResult.OK) {
						return;
					}
				}
				config.InstallLauncher();
				return;
			}
			//ランチャ更新確認
			VersionInfo l_ver = Download.VersionCheck(CustomString.LauncherVerURL);
			if (l_ver == null) {
				// Code 1 marks a failed launcher version check; code 2 below marks a failed client
				// metadata check.
				MessageBox.Show(string.Format(CustomString.Msg_ConnectFaild, 1), CustomString.AppName);
				return;
			}

			//ランチャ更新
			if (VersionInfo.CreateLocalLauncher().CompareTo(l_ver) < 0) {
				if (!Configure.IsAdministrator()) {
					Configure.Runasadmin(Configure.GetProcessArg());
					return;
				}
				Application.Run(new FrmMain(FrmMain.EMODE.LAUNCHUPDATE));
				return;
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			//ゲーム更新確認
			VersionInfo c_ver = VersionInfo.CreateFromLocalJson(CustomString.ClientVerLocal);
			if (c_ver == null) {
				// A missing or unreadable local version file becomes a default VersionInfo, which
				// is then compared with the server's version.
				c_ver = new VersionInfo();
			}
			MetaVersionInfo mv = Download.MetaVersionCheck(CustomString.ClientVerURL);
			if (mv == null) {
				MessageBox.Show(string.Format(CustomString.Msg_ConnectFaild, 2), CustomString.AppName);
				return;
			}
			if (c_ver.CompareTo(mv) < 0) {
				if (!Configure.IsAdministrator()) {
					Configure.Runasadmin(Configure.GetProcessArg());
					return;
				}
				using (FrmMain frm = new FrmMain(FrmMain.EMODE.GAMEUPDATE)) {
					Application.Run(frm);
				}
			}

			// Released before the client starts.
			m.ReleaseMutex();
			m.Close();

			if (!LaunchClient(param.loginToken) && !isDownloadAbort) {
				MessageBox.Show(CustomString.Msg_LaunchClientFaild, CustomString.AppName);
			}
		}
		private static bool LaunchClient(string arg) {
			// Example: folder "C:\X" plus "/" plus "./WinHero.exe".
			string f = Path.GetDirectoryName(Configure.Instance.RegistLaunchPath) + "/" + CustomString.ClientExecute;
			// トークンは1つの引数として渡す(Windowsのコマンドライン規則で引用符を付ける)。
			string a = CustomString.ClientArgPref + (arg == null ? "" : " \"" + Regex.Replace(Regex.Replace(arg, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"");

			// When elevated, the client is started through CLRPlugin as the desktop user rather
			// than with this process's rights.
			if (Configure.IsAdministrator()) {
				// 管理者権限起動
				return CreateLowProcess(f + " " + a, CustomString.ClientDirectory);
			} else {
				try {
					Process.Start(new ProcessStartInfo(f, a) {
						WorkingDirectory = CustomString.ClientDirectory
					});
					return true;
				} catch {
					return false;
				}
			}
		}


		/// <summary>
		/// Skips args[0], the executable path. A positional argument must start with
		/// "&lt;scheme&gt;:" in any case; the rest is URL-decoded into the token, so
		/// "winherozh:abc%20d" gives "abc d", and parsing stops there. Unknown dash options are
		/// ignored.
		/// </summary>
		private static CommandParam ParseCommandLine(string[] args) {
			CommandParam param = new CommandParam();

			for (int i = 1; i < args.Length; i++) {
				string a = args[i];
				if (a.Length <= 1 || a[0] != '-') {
					SchemaNode schemaNode = Configure.Instance.Nodes;
					if (a.ToLower().IndexOf(schemaNode.Name.ToLower() + ":") == 0) {
						param.loginToken = Uri.UnescapeDataString(a.Substring(schemaNode.Name.Length + 1));
						break;
					}
					return null;
				}

				bool next = false;
				long l = 0;
				if (args.Length > (i + 1)) {
					next = long.TryParse(args[i + 1], out l);
				}
				switch (a.Substring(1).ToLower()) {
				case "pid"://再起動要求
					if (!next) {
						return null;
					}
					param.pid = (int)l;
					param.isReboot = true;
					i++;
					break;
				case "update":
					param.isUpdate = true;
					break;
				case "reg":
					param.isRegist = true;
					param.isUnregist = false;
					break;
				case "unreg":
					param.isUnregist = true;
					break;
				}
			}
			return param;
		}

		/// <summary>
		/// Joins the original arguments, each preceded by a space and without quoting: "-pid" and
		/// "5" give " -pid 5".
		/// </summary>
		public static string Params() {
			string[] args = Environment.GetCommandLineArgs();
			string m = "";
			for (int i = 1; i < args.Length; i++) {
				m = m + " " + args[i];
			}
			return m;
		}








		/// <summary>
		/// desktopユーザで実行
		/// </summary>
		public static bool CreateLowProcess(string path, string currentDirPath) {
			try {
				// Writes the embedded CLRPlugin.dll to the current folder if it is missing, loads
				// it, and calls its static RunAsDesktopUser(path, dir) by reflection; any
				// exception returns false.
				if (!File.Exists("CLRPlugin.dll")) {
					Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WinHeroLauncher.CLRPlugin.dll");
					if (stream != null) {
						using (stream) {
							byte[] b = new byte[stream.Length];
							stream.Read(b, 0, b.Length);
							FileStream fs = new FileStream("CLRPlugin.dll", FileMode.Create);
							fs.Write(b, 0, b.Length);
							fs.Close();
						}
					}
				}
				Assembly plugin = Assembly.LoadFrom("CLRPlugin.dll");
				Module mod = plugin.GetModule("CLRPlugin.dll");
				Type type = mod.GetType("CLRPlugin.Plugin");
				MethodInfo meth = type.GetMethod("RunAsDesktopUser");
				object[] p = new object[2];
				p[0] = path;
				p[1] = currentDirPath;
				return (bool)meth.Invoke(null, p);
			} catch {
				return false;
			}
		}
	}
}
