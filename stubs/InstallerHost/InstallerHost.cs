// Stand-in for Windows Installer's part in uninstalling: loads the assembly given as the first
// argument, creates each Installer marked [RunInstaller(true)] and calls its Uninstall.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

static class InstallerHost {
	static void Main(string[] args) {
		foreach (Type t in Assembly.LoadFrom(args[0]).GetTypes()) {
			RunInstallerAttribute r = (RunInstallerAttribute)Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute));
			if (r != null && r.RunInstaller && typeof(Installer).IsAssignableFrom(t)) {
				((Installer)Activator.CreateInstance(t)).Uninstall(new Hashtable());
			}
		}
	}
}
