using System;
using DDay.Update;

// Checks the address given for a newer build, downloads its installer and runs it
class Program {
	static void Main(string[] args) {
		Console.WriteLine("Current build " + SelfUpdater.CurrentBuildMajorVersion + "." + SelfUpdater.CurrentBuildMinorVersion);
		Uri uri = SelfUpdater.isSelfUpdaterAvailable(new Uri(args[0]), args.Length > 1 && args[1] == "steam");
		if(uri == null) {
			Console.WriteLine("No newer build is there");
			return;
		}
		string path = SelfUpdater.downloadSelfUpdater(uri);
		if(path == "") {
			Console.WriteLine("The download failed");
			return;
		}
		Console.WriteLine("Downloaded " + path);
		SelfUpdater.runInstaller(path);
	}
}
