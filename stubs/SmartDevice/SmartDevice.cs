// Stand-in for the phone SDK's device connectivity assemblies, which no registry serves.
// It plays the phones with folders: WP8_DEVICES names a folder, each subfolder is a connected phone,
// and each app installed on it is a subfolder named by its product id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using Microsoft.SmartDevice.Connectivity;
using Microsoft.SmartDevice.Connectivity.Interface;

namespace Microsoft.SmartDevice.Connectivity
{
	public class SmartDeviceException : Exception
	{
		public SmartDeviceException(int errorCode)
			: base(string.Format("Device error 0x{0:X8}.", errorCode))
		{
			ErrorCode = errorCode;
		}

		public int ErrorCode { get; private set; }
	}
}

namespace Microsoft.SmartDevice.Connectivity.Interface
{
	public interface IDevice
	{
		bool IsApplicationInstalled(Guid productId);
		IRemoteApplication GetApplication(Guid productId);
		IRemoteApplication InstallApplication(Guid productId, Guid instanceId, string genre,
			string iconPath, string xapPath);
		void Disconnect();
	}

	public interface IRemoteApplication
	{
		void Launch();
		void Uninstall();
	}
}

namespace Microsoft.SmartDevice.MultiTargeting.Connectivity
{
	public class MultiTargetingConnectivity
	{
		public MultiTargetingConnectivity(int localeId)
		{
		}

		public IEnumerable<ConnectableDevice> GetConnectableDevices(bool refresh)
		{
			var root = Environment.GetEnvironmentVariable("WP8_DEVICES");
			if (!Directory.Exists(root))
				return Enumerable.Empty<ConnectableDevice>();
			
			return Directory.GetDirectories(root)
				.OrderBy(path => path, StringComparer.Ordinal)
				.Select(path => new ConnectableDevice(path));
		}
	}

	public class ConnectableDevice
	{
		readonly string path;

		public ConnectableDevice(string path)
		{
			this.path = path;
		}

		public string Id
		{
			get { return Path.GetFileName(path); }
		}

		public bool IsEmulator()
		{
			return Id.StartsWith("Emulator", StringComparison.Ordinal);
		}

		public IDevice Connect()
		{
			// A file named error in the phone's folder holds the hex code of a refused connection.
			var errorPath = Path.Combine(path, "error");
			if (File.Exists(errorPath))
			{
				var code = File.ReadAllText(errorPath).Trim();
				throw new SmartDeviceException(int.Parse(code, NumberStyles.HexNumber));
			}
			
			return new Device(path);
		}
	}

	class Device : IDevice
	{
		readonly string path;

		public Device(string path)
		{
			this.path = path;
		}

		public bool IsApplicationInstalled(Guid productId)
		{
			return Directory.Exists(GetAppPath(productId));
		}

		public IRemoteApplication GetApplication(Guid productId)
		{
			return new RemoteApplication(GetAppPath(productId));
		}

		public IRemoteApplication InstallApplication(Guid productId, Guid instanceId, string genre,
			string iconPath, string xapPath)
		{
			var appPath = GetAppPath(productId);
			Directory.CreateDirectory(appPath);
			foreach (var file in new[] { xapPath, iconPath })
				File.Copy(file, Path.Combine(appPath, Path.GetFileName(file)), true);
			
			return new RemoteApplication(appPath);
		}

		public void Disconnect()
		{
		}

		string GetAppPath(Guid productId)
		{
			return Path.Combine(path, productId.ToString());
		}
	}

	class RemoteApplication : IRemoteApplication
	{
		readonly string path;

		public RemoteApplication(string path)
		{
			this.path = path;
		}

		public void Launch()
		{
			File.WriteAllText(Path.Combine(path, "running"), "");
		}

		public void Uninstall()
		{
			Directory.Delete(path, true);
		}
	}
}
