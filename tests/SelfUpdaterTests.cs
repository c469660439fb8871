/*
 * Tests SelfUpdater against a local HTTP listener on port 8765. Update checks read a served
 * version list from the folder of the given installer URI, downloads save a served body to a file,
 * and the installer run is proven by a script's marker file. Each test disposes its own listener,
 * so only the port and, once, the process-wide default proxy are shared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using DDay.Update;
using Xunit;

public class SelfUpdaterTests {
	const string Local = "http://127.0.0.1:8765/";
	/// <summary>
	/// One build above the current one; joined with setup, it forms a list offering Setup-1.18.exe.
	/// </summary>
	static readonly string newer = "<v version=\"" + (SelfUpdater.CurrentBuildVersion + 1) + "\">";
	const string setup = "<f name=\"Setup-1.18.exe\" /></v>";

	// Answers body for path and 404 for any other path, on any host, until it is closed
	static HttpListener Serve(string path, string body) {
		HttpListener listener = new HttpListener();
		// The wildcard host lets proxied requests for other hosts reach this listener, which the
		// static-host test needs.
		listener.Prefixes.Add("http://*:8765/");
		listener.Start();
		new Thread(() => {
			try {
				// GetContext throws once the listener is closed, ending this loop through the
				// empty catch.
				while(true) {
					HttpListenerContext context = listener.GetContext();
					bool found = context.Request.Url.AbsolutePath == path;
					context.Response.StatusCode = found ? 200 : 404;
					context.Response.Close(Encoding.UTF8.GetBytes(found ? body : ""), false);
				}
			} catch(Exception) { }
		}).Start();
		return listener;
	}

	static string Check(string server, string versions, bool steam) {
		using(Serve("/updates/UpdateVersion.xml", versions)) {
			Uri found = SelfUpdater.isSelfUpdaterAvailable(new Uri(server + "updates/Setup-1.17.exe"), steam);
			return found == null ? null : found.ToString();
		}
	}

	[Fact]
	public void CheckGivesTheNewerInstallerOrNull() {
		Assert.Equal(Local + "Setup-1.18.exe", Check(Local, newer + setup, false));
		// With steam set, the expected name gains a "Steam-" prefix.
		Assert.Equal(Local + "Steam-Setup-1.18.exe", Check(Local, newer + setup, true));
		Assert.Null(Check(Local, "<v version=\"" + SelfUpdater.CurrentBuildVersion + "\">" + setup, false));
		Assert.Null(Check(Local, newer + "</v>", false));
	}

	[Fact]
	public void CheckSendsTheVendorDownloadHostToTheStaticHost() {
		IWebProxy proxy = WebRequest.DefaultWebProxy;
		// Routes every request through the listener, so the vendor host never has to resolve.
		WebRequest.DefaultWebProxy = new WebProxy(Local);
		try {
			Assert.Equal("http://static.vendor.example/Setup-1.18.exe", Check("http://download.vendor.example/", newer + setup, false));
		} finally {
			// Restored because DefaultWebProxy is shared by the whole process.
			WebRequest.DefaultWebProxy = proxy;
		}
	}

	[Fact]
	public void DownloadSavesTheInstallerOrGivesEmpty() {
		using(Serve("/Setup-1.18.exe", "installer")) {
			Assert.Equal("installer", File.ReadAllText(SelfUpdater.downloadSelfUpdater(new Uri(Local + "Setup-1.18.exe"))));
			Assert.Equal("", SelfUpdater.downloadSelfUpdater(new Uri(Local + "Missing.exe")));
		}
	}

	[Fact]
	public void RunInstallerStartsItInItsFolder() {
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		string script = Path.Combine(folder, "Setup.sh");
		File.WriteAllText(script, "#!/bin/sh\necho > ran\n");
		Process.Start("chmod", "+x " + script).WaitForExit();
		Assert.True(SelfUpdater.runInstaller(script));
		// Polls for up to 50 × 100 ms, because the script runs asynchronously. It writes "ran"
		// relative to its working directory, so the file's presence here proves the folder.
		for(int i = 0; i < 50 && !File.Exists(Path.Combine(folder, "ran")); i++) {
			Thread.Sleep(100);
		}
		Assert.True(File.Exists(Path.Combine(folder, "ran")));
	}
}
