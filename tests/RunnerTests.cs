/*
 * Runs the built runner as a child process against a temporary folder of fake phones and checks
 * its exit code, console output and the folders it leaves behind. Each test gets a fresh temporary
 * directory, deleted again in Dispose, which serves as both WP8_DEVICES (through its devices
 * subfolder) and TMPDIR. WriteXap builds the package the runner deploys, and Run starts it, feeds
 * standard input and returns everything it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using Xunit;

namespace Unity
{
	public class RunnerTests : IDisposable
	{
		/// <summary>
		/// Shared by every test in the class; the manifest wraps it in braces, while app folders
		/// are named by Guid.ToString(), which has none.
		/// </summary>
		static readonly string AppId = Guid.NewGuid().ToString();

		readonly string dir = Directory.CreateTempSubdirectory().FullName;

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		[Fact]
		public void DeployReplacesOldAppOnFirstPhone()
		{
			// "Emulator WVGA" sorts before "Phone" ordinally, so the device list starts with an
			// emulator that must stay untouched.
			var emulator = Directory.CreateDirectory(Path.Combine(dir, "devices", "Emulator WVGA")).FullName;
			var app = Directory.CreateDirectory(Path.Combine(dir, "devices", "Phone", AppId)).FullName;
			File.WriteAllText(Path.Combine(app, "old"), "");
			
			var output = Run(0, "", WriteXap());
			
			Assert.Contains("Removing old app", output);
			Assert.False(File.Exists(Path.Combine(app, "old")));
			Assert.True(File.Exists(Path.Combine(app, "app.xap")) && File.Exists(Path.Combine(app, "running")));
			Assert.Empty(Directory.GetFileSystemEntries(emulator));
			// TMPDIR points at dir, so this checks that the icon taken from the package is gone
			// afterwards.
			Assert.False(File.Exists(Path.Combine(dir, "ApplicationIcon.png")));
		}

		/// <summary>
		/// The second case has no quit line, yet expects the same quit message once input ends.
		/// </summary>
		[Theory]
		[InlineData("hello\nquit\n")]
		[InlineData("hello\n")]
		public void TestSessionLogsCommandsAndUninstalls(string input)
		{
			Directory.CreateDirectory(Path.Combine(dir, "devices", "Phone"));
			
			var output = Run(0, input, WriteXap(), "--test");
			
			Assert.Contains("Unknown command \"hello\".", output);
			Assert.Contains("Received quit command.", output);
			Assert.False(Directory.Exists(Path.Combine(dir, "devices", "Phone", AppId)));
		}

		[Fact]
		public void NoArgumentPrintsUsage()
		{
			Assert.Contains("Usage: WP8PlayerRunner.exe <xapFile>", Run(1, ""));
		}

		[Fact]
		public void MissingXapWithBracesInNameExitsWithMinusOne()
		{
			// On systems that keep only the low 8 bits of an exit status, an exit code of -1
			// arrives as 255; the braces check that the path is printed literally.
			Assert.Contains("{1}.xap", Run(255, "", Path.Combine(dir, "{1}.xap")));
		}

		[Theory]
		[InlineData(null, 255, "Device not found.")]
		[InlineData("89731810", 1, "0x89731810")]
		[InlineData("89740006", 2, "0x89740006")]
		[InlineData("80004005", 255, "0x80004005")]
		public void FailuresExitWithTheirCodes(string error, int exitCode, string logged)
		{
			// With no error, the only device is an emulator. Otherwise a phone's error file makes
			// Connect throw that hex code: 89731810 exits 1, 89740006 exits 2, any other code
			// exits 255.
			var phone = Directory.CreateDirectory(Path.Combine(dir, "devices", error == null ? "Emulator" : "Phone"));
			if (error != null)
				File.WriteAllText(Path.Combine(phone.FullName, "error"), error);
			
			Assert.Contains(logged, Run(exitCode, "", WriteXap()));
			Assert.False(File.Exists(Path.Combine(dir, "ApplicationIcon.png")));
		}

		string WriteXap()
		{
			var path = Path.Combine(dir, "app.xap");
			using (var xap = ZipFile.Open(path, ZipArchiveMode.Create))
			{
				using (var writer = new StreamWriter(xap.CreateEntry("WMAppManifest.xml").Open()))
					writer.Write("<Deployment><App ProductID=\"{" + AppId + "}\" /></Deployment>");
				using (var stream = xap.CreateEntry(@"Assets\ApplicationIcon.png").Open())
					stream.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, 0, 4);
			}
			
			return path;
		}

		string Run(int exitCode, string input, params string[] args)
		{
			var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
			info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "WP8PlayerRunner.dll"));
			foreach (var arg in args)
				info.ArgumentList.Add(arg);
			info.Environment["WP8_DEVICES"] = Path.Combine(dir, "devices");
			info.Environment["TMPDIR"] = dir;
			
			using (var process = Process.Start(info))
			{
				// Closing standard input gives the runner end of input, so a session without quit
				// still finishes.
				process.StandardInput.Write(input);
				process.StandardInput.Close();
				// A run that hangs past 60 seconds is killed and fails the assertion, which shows
				// the output as its message.
				var exited = process.WaitForExit(60000);
				if (!exited)
					process.Kill();
				var output = process.StandardOutput.ReadToEnd();
				
				Assert.True(exited && exitCode == process.ExitCode, output);
				return output;
			}
		}
	}
}
