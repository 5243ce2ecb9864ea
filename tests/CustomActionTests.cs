/*
 * Runs the installer custom action's Uninstall the way Windows Installer would, then inspects the
 * batch file that it leaves in the temp folder. The helper snapshots the temp folder's .bat files
 * before and after the call, so it finds only the file this call wrote, and it counts the dialogs
 * closed meanwhile. The test first expects nothing to be written when there is nothing to delete.
 * It then creates data folders and game files and expects the batch file to contain one removal
 * line for each of them, ending with a line that deletes the temp file.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace WinHeroLauncher.Tests {
	public class CustomActionTests {
		static readonly string ActionDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "action/");

		/// <summary>
		/// Calls Uninstall as Windows Installer does; returns the lines of the .bat it wrote, or null.
		/// </summary>
		static string[] Uninstall(Installer action, out string tempFile) {
			string[] before = Directory.GetFiles(Path.GetTempPath(), "*.bat");
			int shown = LauncherTests.DismissingDialogs(() => action.Uninstall(new Hashtable()));
			// SingleOrDefault fails the test if more than one new .bat appears, and gives null
			// when none appears.
			string bat = Directory.GetFiles(Path.GetTempPath(), "*.bat").Except(before).SingleOrDefault();
			// starting a .bat fails here, and the action shows that error
			Assert.Equal(bat == null ? 0 : 1, shown);
			// For example, ".../tmpAB12.bat" becomes ".../tmpAB12", the temp file that the
			// expected last line of the batch file deletes.
			tempFile = bat?.Substring(0, bat.Length - 4);
			return bat == null ? null : File.ReadAllText(bat).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
		}

		[Fact]
		public void Uninstall_writes_a_bat_that_removes_the_data_and_game_files_that_exist() {
			Installer action = (Installer)Activator.CreateInstance(Assembly.LoadFrom(ActionDir + "Custom_install_event.dll").GetType("InstallerCustomAction.CustomAction"));
			string home = LauncherTests.NewDir();
			// The expected paths put the LocalLow folders beside this Local folder, inside home.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", home + "/Local");

			// With none of the files present, no .bat is written and, per the helper's assert, no
			// dialog is shown.
			Assert.Null(Uninstall(action, out string tempFile));

			Directory.CreateDirectory(home + "/LocalLow/Unity/ELTEVIO LTD__winhero");
			Directory.CreateDirectory(home + "/LocalLow/ELTEVIO LTD_/winhero");
			Directory.CreateDirectory(ActionDir + "WinHero_Data");
			File.WriteAllText(ActionDir + "baselib.dll", "");
			try {
				string[] bat = Uninstall(action, out tempFile);
				Assert.Equal(new[] {
					"@rmdir /s /q \"" + home + "/LocalLow/Unity/ELTEVIO LTD__winhero/\"",
					"@rmdir /s /q \"" + home + "/LocalLow/ELTEVIO LTD_/winhero/\"",
					"@rmdir /s /q \"" + ActionDir + "WinHero_Data\"",
					"@del \"" + ActionDir + "baselib.dll\"",
					"@del \"" + tempFile + "\"",
				}, bat);
			} finally {
				// ActionDir is shared with other runs, so the game files created above are removed
				// even if the asserts fail.
				Directory.Delete(ActionDir + "WinHero_Data");
				File.Delete(ActionDir + "baselib.dll");
			}
		}
	}
}
