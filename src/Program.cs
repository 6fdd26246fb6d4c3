/*
 * Deploys a XAP package to the first connected Windows Phone device that is not an emulator and
 * launches it. In test mode, it keeps the app running until a quit command arrives, and it reports
 * the outcome through the process exit code. Main reads the arguments and maps failures to exit
 * codes. The first Run reads the product id from the package manifest and writes the icon to a
 * temp file. The second Run then connects, replaces any installed copy, installs and launches.
 * Cleanup runs in nested finally blocks in this order: uninstall (test mode only), disconnect,
 * delete the icon file.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using Microsoft.SmartDevice.Connectivity;
using Microsoft.SmartDevice.Connectivity.Interface;
using Microsoft.SmartDevice.MultiTargeting.Connectivity;

namespace Unity
{
	static class Program
	{
		static int Main(string[] args)
		{
			var exitCode = -1;
			
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: WP8PlayerRunner.exe <xapFile>");
				return 1;
			}
			
			var xapPath = args[0];
			var test = false;
			
			if (args.Length > 1)
			{
				// Only the second argument is checked; any other value there leaves test false,
				// and further arguments are ignored.
				test =
					args[1].Equals("--test", StringComparison.InvariantCultureIgnoreCase) ||
					args[1].Equals("-t", StringComparison.InvariantCultureIgnoreCase);
			}
			
			try
			{
				Log("Windows Phone 8 Runner started.");
				
				Run(xapPath, test);
				
				exitCode = 0;
			}
			catch (SmartDeviceException e)
			{
				Log("{0}", e);
				
				// Two specific device error codes map to exit codes 1 and 2; any other device
				// error, like any other exception, leaves -1.
				switch ((uint) e.ErrorCode)
				{
				case 0x89731810:
					exitCode = 1;
					break;
				case 0x89740006:
					exitCode = 2;
					break;
				default:
					exitCode = -1;
					break;
				}
			}
			catch (Exception e)
			{
				Log("{0}", e);
			}
			finally
			{
				Log("Exiting Windows Phone 8 Runner.");
			}
			
			return exitCode;
		}

		static void Run(string xapPath, bool test)
		{
			Guid appId;
			string iconPath;
			
			Log("Opening XAP file.");
			using (var xap = ZipFile.OpenRead(xapPath))
			{
				// Both values are read while the archive is open; deployment afterwards receives
				// only the path.
				appId = GetAppId(xap);
				iconPath = GetIcon(xap);
			}
			
			try {
				Run(appId, iconPath, xapPath, test);
			} finally {
				Log("Deleting app icon.");
				File.Delete(iconPath);
			}
		}

		static Guid GetAppId(ZipArchive xap)
		{
			// Get app id from manifest.
			Log("Getting app id.");
			
			var manifestEntry = xap.GetEntry("WMAppManifest.xml");
			using (var manifestStream = manifestEntry.Open())
			{
				var doc = XDocument.Load(manifestStream);
				var app = doc.Root.Element("App");
				var productId = app.Attribute("ProductID");
				
				// A missing entry, element or attribute, or a malformed GUID, throws here, and
				// Main turns that into exit code -1.
				return Guid.Parse(productId.Value);
			}
		}

		static string GetIcon(ZipArchive xap)
		{
			Log("Getting app icon.");
			
			var entry = xap.GetEntry(@"Assets\ApplicationIcon.png");
			var bytes = new byte[entry.Length];
			
			using (var stream = entry.Open())
			{
				int total = 0, read;
				// Read may return fewer bytes than requested, so this loops until the buffer is
				// full or the stream ends. A shorter total means the entry could not be read
				// completely.
				while (total < bytes.Length && (read = stream.Read(bytes, total, bytes.Length - total)) > 0)
					total += read;
				if (total != bytes.Length)
					throw new Exception("Failed to get icon.");
			}
			
			// The file name is fixed, so FileMode.Create overwrites any icon left by an earlier
			// run.
			var path = Path.Combine(Path.GetTempPath(), "ApplicationIcon.png");
			
			using (var stream = new FileStream(path,
				FileMode.Create, FileAccess.Write, FileShare.None))
			{
				stream.Write(bytes, 0, bytes.Length);
			}
			
			return path;
		}

		static void Run(Guid appId, string iconPath, string xapPath, bool test)
		{
			var conx = new MultiTargetingConnectivity(CultureInfo.CurrentCulture.LCID);
			
			Log("Looking for device.");
			
			IDevice dev = null;
			
			// Try to find a device that is not the default emulator.
			foreach (var target in conx.GetConnectableDevices(true))
			{
				// The first connectable target that is not an emulator is used; later devices are
				// never considered.
				if (!target.IsEmulator())
				{
					Log("Connecting to device {{{0}}}.", target.Id);
					dev = target.Connect();
					break;
				}
			}
			
			// Couldn't find a device to use.
			if (dev == null)
				throw new Exception("Device not found.");
			
			try
			{
				// An existing install with the same product id is removed first, so the new
				// package replaces it.
				if (dev.IsApplicationInstalled(appId))
				{
					Log("Removing old app {{{0}}}.", appId);
					
					var app = dev.GetApplication(appId);
					app.Uninstall();
				}
				
				Log("Installing app {{{0}}}.", appId);
				
				var remapp = dev.InstallApplication(appId, appId, "NormalApp",
					iconPath, xapPath);
				try
				{
					Log("Launching app.");
					remapp.Launch();
					
					// Loops until "quit"; if standard input closes, ReadLine returns null, which
					// ends the session as "quit" does.
					while (test)
					{
						var line = Console.ReadLine() ?? "quit";
						if (line == "quit")
						{
							Log("Received quit command.");
							break;
						}
						
						Log("Unknown command \"{0}\".", line);
					}
				}
				finally
				{
					// Outside test mode, the app stays installed on the device after the runner
					// exits.
					if (test)
					{
						Log("Uninstalling app.");
						remapp.Uninstall();
					}
				}
			}
			finally
			{
				Log("Disconnecting from device.");
				dev.Disconnect();
			}
		}

		static void Log(string format, params object[] args)
		{
			// Local time is printed as hours:minutes:seconds.milliseconds. Literal braces in a
			// format must be doubled, as the id messages do.
			var now = DateTime.Now;
			var msg = string.Format(format, args);
			Console.WriteLine("[{0:00}:{1:00}:{2:00}.{3:000}] {4}",
				now.Hour, now.Minute, now.Second, now.Millisecond, msg);
		}
	}
}
