// Stand-in for CLRPlugin.dll, the plug-in that starts the game client as the desktop user
// from an elevated launcher. Here it starts the command line as the current user.
using System;
using System.Diagnostics;
using System.IO;

namespace CLRPlugin {
	public static class Plugin {
		/// <summary>
		/// Windows reads an unquoted command line so: the program is the shortest leading part,
		/// ending at a space or at the end, that names an existing file; the rest are its arguments.
		/// </summary>
		public static bool RunAsDesktopUser(string commandLine, string currentDirPath) {
			for (int i = commandLine.IndexOf(' '); ; i = commandLine.IndexOf(' ', i + 1)) {
				string file = i < 0 ? commandLine : commandLine.Substring(0, i);
				if (File.Exists(file)) {
					try {
						Process.Start(new ProcessStartInfo(file, i < 0 ? "" : commandLine.Substring(i + 1)) {
							UseShellExecute = false,
							WorkingDirectory = currentDirPath
						});
						return true;
					} catch (Exception) {
						return false;
					}
				}
				if (i < 0) {
					return false;
				}
			}
		}
	}
}
