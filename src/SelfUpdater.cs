/*
 * Checks a version file on the server against the build number compiled in here, then downloads
 * the newer installer that file names and runs it. isSelfUpdaterAvailable returns the installer
 * uri, or null when nothing is newer. downloadSelfUpdater saves that uri to the temp folder and
 * returns the local path. runInstaller launches the saved file, so callers use the three in that
 * order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Windows.Forms;
using System.Xml;

namespace DDay.Update {
	public class SelfUpdater {
		private static int currentBuildVersion = 117;
		public static int CurrentBuildVersion { get { return currentBuildVersion; } }
		/// <summary>
		/// With 117, the major version is 117 / 100 = 1 and the minor is 117 % 100 = 17.
		/// </summary>
		public static int CurrentBuildMajorVersion { get { return currentBuildVersion / 100; } }
		public static int CurrentBuildMinorVersion { get { return currentBuildVersion % 100; } }

		// Download the UpdateVersion.xml file from server and check if new version is available
		public static Uri isSelfUpdaterAvailable(Uri uri, bool steam) {
			// Get the path to the server version check file 
			string uriVersionCheck = Path.GetDirectoryName(uri.AbsolutePath);
			 uriVersionCheck += "/UpdateVersion.xml";
			// GetDirectoryName can return backslash separators, and doubled ones are collapsed
			// before the path goes into the UriBuilder.
			uriVersionCheck = uriVersionCheck.Replace("\\\\", "\\");
			UriBuilder builder = new UriBuilder(uri.Scheme, uri.Host, uri.Port, uriVersionCheck);
			uri = builder.Uri;
			// Let's go get the version file...
			WebClient client = new WebClient();
			RequestCachePolicy cachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
			client.CachePolicy = cachePolicy;
			// First get the xml version file off the server
			Stream s = client.OpenRead(uri);
			XmlDocument xmldoc = new XmlDocument();
			// With a null resolver, Load does not fetch any DTDs or entities that the downloaded
			// file references.
			xmldoc.XmlResolver = null;
			try {
				xmldoc.Load(s);   // read the update version file
			} finally {
				s.Close();
			}
			string serverVersion = xmldoc.DocumentElement.GetAttribute("version");
			// A missing or non-numeric version attribute makes this throw, and it is not caught
			// here.
			int nServerVersion = Convert.ToInt32(serverVersion);
			if( nServerVersion > currentBuildVersion ) {
				XmlNodeList nodesNew = xmldoc.DocumentElement.ChildNodes;
				if(nodesNew != null && nodesNew.Count > 0) {
					// Only the first child's name attribute is read, and it becomes the installer
					// path on the same scheme and port.
					XmlNode nodeOne = nodesNew[0];
					if(nodeOne != null) {
						XmlAttribute attrName = nodeOne.Attributes["name"];
						if(attrName != null) {
							string nodeNameAttr = attrName.Value;
							if(nodeNameAttr != null) {
								// new file available. Set up the new uri based on this information
								string host = uri.Host;
								if(host == "download.vendor.example") {
									host = "static.vendor.example";
								}
								if(steam) {
									// For example, "Setup-x.exe" becomes "Steam-Setup-x.exe".
									nodeNameAttr = nodeNameAttr.Replace("etup-", "team-Setup-");
								}
								UriBuilder newUri = new UriBuilder(uri.Scheme, host, uri.Port, nodeNameAttr);
								return newUri.Uri;
							}
						}
					}
				}
			}
			return null;
		}

		public static string downloadSelfUpdater(Uri uri) {
			WebClient client = new WebClient();
			RequestCachePolicy cachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
			client.CachePolicy = cachePolicy;
			string tempPath = Path.GetTempPath() + System.IO.Path.GetFileName(uri.AbsolutePath);
			try {
				client.DownloadFile(uri, tempPath);
				return tempPath;
			} catch(Exception) {	}

			return "";
		
		}

		#region Get Installer from Internet and Run It
		// Run new installer that we downloaded
		public static bool runInstaller(string path) {
			string[] strArgs = new string[0];
			CommandLine c = new CommandLine();
		
			// The file name and its directory are handed to CommandLine separately, and the method
			// returns true whatever Run does.
			c.File = Path.GetFileName(path);
			
			path = Path.GetDirectoryName(path);
			
			c.Run(path, strArgs);

			return true;
		}
		#endregion
	}
}
