// Stand-in for WinHero.exe, the game client (a Unity program): writes the arguments
// it was started with to args.txt in its working folder, one a line, and exits.
using System.IO;

static class WinHero {
	static void Main(string[] args) {
		File.WriteAllLines("args.txt", args);
	}
}
