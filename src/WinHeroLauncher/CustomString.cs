/*
 * Holds the launcher's settings, URLs and UI messages as public static strings with built-in
 * defaults. UpdateInit lets WinHeroLauncher.ini beside the executable override each of them
 * through the Win32 GetPrivateProfileString. Each field is looked up in section "generic" under
 * its own field name, with its current value as the fallback. ClientVerLocal and ClientExecute are
 * computed from ClientDirectory when the type initialises, so changing only ClientDirectory in the
 * ini leaves them unchanged.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace WinHeroLauncher {
	static class CustomString {
		[DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode)]
		public static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
		StringBuilder lpReturnedString, uint nSize, string lpFileName);

		public static void UpdateInit() {
			// Reflection picks up every public static field, so a new field becomes configurable
			// just by being declared.
			FieldInfo[] fields = typeof(CustomString).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.FlattenHierarchy);
			foreach (FieldInfo fi in fields) {
				ReadIni(fi);
			}
		}

		public static void ReadIni(FieldInfo fi) {
			// The buffer holds 256 characters, so a longer ini value comes back truncated.
			StringBuilder sb = new StringBuilder(256);
			GetPrivateProfileString("generic", fi.Name, fi.GetValue(null) as string,
			sb, (uint)sb.Capacity, AppDomain.CurrentDomain.BaseDirectory + "/WinHeroLauncher.ini");

			fi.SetValue(null, sb.ToString());
		}


		/// <summary>
		/// Placed before the login token on the client's command line in Program.LaunchClient.
		/// </summary>
		public static string ClientArgPref = "--custom_login_token";

		public static string ClientDirectory = "./";
		public static string ClientVerLocal = ClientDirectory + "latest.json";
		public static string ClientExecute = ClientDirectory + "WinHero.exe";

		public static string UninstallName = "winhero";
		public static string AppFolder = "winhero";
		public static string LauncherVerURL = "https://assets.example/metadata/launcher_version.json";
		public static string ClientVerURL = "https://assets.example/metadata/version.json";
		public static string ClientURL = "https://launcher.example/launcher/latest.zip";
		public static string LuncherURL = "https://launcher.example/launcher/winheroLauncher.exe";
		#region Multi language support
		public static string AppName = "啟動器";
		public static string Msg_ConnectFaild = "連接失敗\n{0}";
		public static string Msg_LuncherDownloading = "啟動器下載中";
		public static string Msg_ClientDownliading = "客戶端下載中";
		public static string Msg_Installing = "安裝中";
		public static string Msg_DownloadFileBroken = "檔案損毀";
		public static string Msg_DownloadAbort = "客戶端下載失敗\n取消下載時也會出現此訊息";
		public static string Msg_SelectInstallFolder = "請選擇您欲安裝的資料夾";
		public static string Msg_UninstallSuccess = "已完成解除安裝";
		public static string Msg_LaunchClientFaild = "已完成客戶端更新。";
		public static string StopButtonText = "中止";
		#endregion


		/// <summary>
		/// The URI scheme key name, also the prefix that Program.ParseCommandLine matches.
		/// </summary>
		public static string SchemaNodeName = "winherozh";
		public static string CompanyName = "Example Studio";
		public static string ProductName = "winhero";
	}
}
