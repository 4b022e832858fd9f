/*
 * Event data for one device reported during a scan: its name and MAC address, and whether the scan
 * has finished. Only the constructor sets these values.
 */
using System;

namespace TSComm
{
	public class DeviceFoundEventArgs : EventArgs
	{
		public DeviceFoundEventArgs(string name, string mac, bool isScanFinished)
		{
			IsScanFinished = isScanFinished;
			Name = name;
			MacAddress = mac;
		}

		public bool IsScanFinished { get; private set; }
		public string Name { get; private set; }
		public string MacAddress { get; private set; }
	}
}
