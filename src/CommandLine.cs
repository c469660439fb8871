using System.Diagnostics;
using System.IO;

namespace DDay.Update {
	// Starts a program from its folder, with that folder as its working folder, and does not wait for it
	public class CommandLine {
		public string File { get; set; }

		public void Run(string path, string[] args) {
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(path, File), string.Join(" ", args));
			info.WorkingDirectory = path;
			info.UseShellExecute = false;
			Process.Start(info);
		}
	}
}
