// Stand-in for the Windows service control manager behind System.ServiceProcess.ServiceController
// (not implemented in Mono). A service is the registry key HKLM\SYSTEM\CurrentControlSet\Services\<name>:
// its DisplayName value and its Status value (a DWORD holding the ServiceControllerStatus number,
// as Windows numbers the states). A service without a key throws InvalidOperationException, as on Windows.
using System;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7
	}

	public class ServiceController
	{
		string serviceName;

		public ServiceController(string name)
		{
			serviceName = name;
		}

		public string DisplayName
		{
			get { return (string)ReadValue("DisplayName", serviceName); }
		}

		public ServiceControllerStatus Status
		{
			get { return (ServiceControllerStatus)Convert.ToInt32(ReadValue("Status", (int)ServiceControllerStatus.Stopped)); }
		}

		object ReadValue(string name, object defaultValue)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
			{
				if (key == null)
					throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
				return key.GetValue(name, defaultValue);
			}
		}
	}
}
