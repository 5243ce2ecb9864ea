/*
 * Registers and removes a custom URI scheme under HKEY_CLASSES_ROOT, together with an uninstall
 * entry under HKEY_LOCAL_MACHINE, and installs or deletes the launcher's folder. The public Regist
 * and Unregist read the current state through ReadRegist the first time they run. Without
 * administrator rights they start an elevated copy of the executable with -reg or -unreg and
 * return instead of writing. With those rights they call the private Regist(bool), which does the
 * registry writes or deletes. The constructor publishes itself as Instance, and Program reads the
 * scheme name and RegistLaunchPath through it.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace WinHeroLauncher {
	public class Configure {
		/// <summary>
		/// None means the registry has not been read yet; only ReadRegist sets Unregist or
		/// Registed.
		/// </summary>
		public enum ERegistStat {
			None,
			Unregist,
			Registed,
		}
		/// <summary>
		/// Runas means an elevated copy was started to do the work; RunasCanceled means starting it
		/// threw, for example when the elevation prompt was declined.
		/// </summary>
		public enum ERegistResult {
			Runas,
			RunasCanceled,
			Registed,
			Unregisted
		}
		ERegistStat regStat;

		/// <summary>
		/// Set by the constructor and cleared by the finalizer.
		/// </summary>
		public static Configure Instance { get; private set; }
		/// <summary>
		/// スキーマノード名
		/// </summary>
		public SchemaNode Nodes { get; private set; }
		public string RegistLaunchPath { get; private set; }
		public string ClientInstallFolder { get; set; }

		public Configure() {
			Instance = this;
			Load();
		}

		~Configure() {
			Instance = null;
		}

		/// <summary>
		/// Writes only when the scheme is not already registered, and writes in this process only
		/// when it is already elevated.
		/// </summary>
		public ERegistResult Regist() {
			if (regStat == ERegistStat.None) {
				ReadRegist();
			}
			if (regStat != ERegistStat.Registed) {
				if (!IsAdministrator()) {
					if (!Runasadmin("-reg")) {
						return ERegistResult.RunasCanceled;
					}
					return ERegistResult.Runas;
				} else {
					Regist(false);
				}
			}
			return ERegistResult.Registed;
		}
		/// <summary>
		/// Removes only when ReadRegist found a registration; otherwise it returns Unregisted at
		/// once.
		/// </summary>
		public ERegistResult Unregist() {
			if (regStat == ERegistStat.None) {
				ReadRegist();
			}
			if (regStat == ERegistStat.Registed) {
				if (!IsAdministrator()) {
					if (!Runasadmin("-unreg")) {
						return ERegistResult.RunasCanceled;
					}
					return ERegistResult.Runas;
				} else {
					Regist(true);
				}
			}
			return ERegistResult.Unregisted;
		}

		/// <summary>
		/// For process id 1234 this yields "-pid 1234", which an elevated relaunch parses so it can
		/// wait for this process to exit.
		/// </summary>
		public static string GetProcessArg() {
			using (Process p = Process.GetCurrentProcess()) {
				return string.Format("-pid {0}", p.Id);
			}
		}

		/// <summary>
		/// ClientInstallFolder must already be set; any earlier copy of the executable there is
		/// overwritten, and the scheme is then pointed at the new copy.
		/// </summary>
		public void InstallLauncher() {
			string source = Application.ExecutablePath;
			string fileName = Path.GetFileName(source);
			string target = ClientInstallFolder + "/" + fileName;

			File.Copy(source, target, true);

			Regist(false);
		}

		/// <summary>
		/// The "runas" verb with shell execution requests elevation; the given flag is followed by
		/// this process's own arguments, so "-reg" with the original argument "x" becomes "-reg x".
		/// </summary>
		public static bool Runasadmin(string args, string target = null) {
			ProcessStartInfo p = new ProcessStartInfo();
			p.UseShellExecute = true;
			p.FileName = target ?? Application.ExecutablePath;
			p.Verb = "runas";
			p.Arguments = args + Program.Params();
			try {
				Process.Start(p);
			} catch (System.ComponentModel.Win32Exception) {//<-Shell実行のため。
				return false;
			}

			return true;
		}
		/// <summary>
		/// 管理者権限を持っているのか
		/// </summary>
		/// <returns></returns>
		public static bool IsAdministrator() {
			WindowsPrincipal wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return wp.IsInRole(WindowsBuiltInRole.Administrator);
		}


		/// <summary>
		/// Only sets the scheme name from CustomString.SchemaNodeName; no file is read.
		/// </summary>
		private void Load() {
			Nodes = new SchemaNode {
				Name = CustomString.SchemaNodeName
			};
		}
		/// <summary>
		/// Overwrites Program.SCM_FILE with a SchemaNode holding the configured name, as UTF-8
		/// without a byte order mark.
		/// </summary>
		private void Save() {
			SchemaNode s = new SchemaNode();
			s.Name = CustomString.SchemaNodeName;
			XmlSerializer xs = new XmlSerializer(typeof(SchemaNode));
			using (StreamWriter sr = new StreamWriter(Program.SCM_FILE, false, new UTF8Encoding(false))) {
				xs.Serialize(sr, s);
			}
		}

		public bool ReadRegist() {
			// Reads the default value of the scheme's open command written by Regist(false).
			using (RegistryKey software = Registry.ClassesRoot.OpenSubKey(Nodes.Name + "\\shell\\open\\command")) {
				if (software == null) {
					regStat = ERegistStat.Unregist;
					return false;
				}

				string v = software.GetValue(null) as string;
				software.Close();
				if (v == null) {
					regStat = ERegistStat.Unregist;
					return false;
				}

				// Example: "\"C:\\X\\WinHeroLauncher.exe\" \"%1\"" loses its quotes, then is cut
				// at the last space, leaving "C:\X\WinHeroLauncher.exe"; the folder becomes
				// "C:\X\".
				v = v.Replace("\"", "");
				int p = v.LastIndexOf(" ");
				if (p > 0) {
					v = v.Substring(0, p);
				}
				RegistLaunchPath = Path.GetFullPath(v);

				// The trailing separator lets Regist(true) append a file name directly.
				ClientInstallFolder = Path.GetDirectoryName(RegistLaunchPath) + Path.DirectorySeparatorChar;

				regStat = ERegistStat.Registed;
				return true;
			}
		}

		private void DelFolder() {
			string bat = ClientInstallFolder + "/uninstall.bat";
			// The batch file waits two seconds, then removes the whole install folder, including
			// the batch file itself.
			string args = "@timeout /t 2\r\n@rd /s /q \"" + ClientInstallFolder + "\"";
			File.WriteAllText(bat, args);

			ProcessStartInfo psi = new ProcessStartInfo();
			psi.UseShellExecute = true;
			psi.Verb = "runas";
			psi.FileName = bat;
			// 消すフォルダの外で実行する(カレントディレクトリは削除できない)。
			psi.WorkingDirectory = Path.GetTempPath();
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			Process.Start(psi);
		}

		private void Regist(bool isRemove) {
			if (isRemove) {
				// Removal goes ahead only when the running executable is the installed copy;
				// otherwise it returns without changing anything.
				if (Path.GetFullPath(ClientInstallFolder + Path.GetFileName(Application.ExecutablePath)) != Path.GetFullPath(Application.ExecutablePath)) {
					//無理
					return;
				}
				Registry.ClassesRoot.DeleteSubKeyTree(Nodes.Name);
				Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Nodes.Name);
				DelFolder();
				return;
			}

			RegistryKey key = Registry.ClassesRoot.CreateSubKey(Nodes.Name);
			// A default value of "URL:<name> Protocol" and an empty "URL Protocol" value are what
			// make Windows treat the key as a URL scheme.
			key.SetValue(null, "URL:" + Nodes.Name + " Protocol");
			//レジストURL
			key.SetValue(@"URL Protocol", "");
			//レジストアイコン
			key.CreateSubKey(@"DefaultIcon").Close();
			//レジストコマンド
			RegistryKey shell = key.CreateSubKey("shell");
			RegistryKey open = shell.CreateSubKey("open");
			RegistryKey command = open.CreateSubKey("command");
			// The clicked URI is passed quoted as %1; ParseCommandLine recognises it by its
			// "<name>:" prefix.
			string s = "\"" + ClientInstallFolder + "/" + Path.GetFileName(Application.ExecutablePath) + "\" \"%1\"";
			command.SetValue(null, s);
			command.Close();
			open.Close();
			shell.Close();
			key.Close();
			//アンインストールで必要
			key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Nodes.Name);
			// The uninstall entry runs the installed executable with -unreg.
			string u = ClientInstallFolder + "/" + Path.GetFileName(Application.ExecutablePath) + " -unreg";
			key.SetValue("DisplayName", CustomString.UninstallName);
			key.SetValue("UninstallString", u);
			key.Close();
		}
	}

	/// <summary>
	/// Name is the scheme's registry key name; Save writes it with XmlSerializer.
	/// </summary>
	[System.Serializable]
	public class SchemaNode {
		public string Name;
	}
}
