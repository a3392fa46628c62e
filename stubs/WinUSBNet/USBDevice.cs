// Stand-in for the WinUSBNet driver library, which no registry here serves: only the members that
// PDSConfigurationTool calls. Every pipe talks to the one stand-in docking station (Station.cs).
using System;

namespace MadWizard.WinUSBNet
{
    /// <summary>
    /// One plugged-in docking station, as listed by USBDevice.GetDevices.
    /// </summary>
    public class USBDeviceInfo
    {
    }

    /// <summary>
    /// An open USB session to the docking station.
    /// </summary>
    public class USBDevice : IDisposable
    {
        public USBDevice(USBDeviceInfo deviceInfo)
        {
            Interfaces = new USBInterface[] { new USBInterface() };
        }

        public USBInterface[] Interfaces { get; }

        /// <summary>
        /// One entry per plugged-in station: PDS_STATIONS of them, 1 when it is unset.
        /// </summary>
        public static USBDeviceInfo[] GetDevices(string guid)
        {
            string stations = Environment.GetEnvironmentVariable("PDS_STATIONS");
            USBDeviceInfo[] devices = new USBDeviceInfo[string.IsNullOrEmpty(stations) ? 1 : int.Parse(stations)];

            for (int i = 0; i < devices.Length; i++)
            {
                devices[i] = new USBDeviceInfo();
            }
            return devices;
        }

        public void Dispose()
        {
        }
    }

    public class USBInterface
    {
        public USBPipe OutPipe { get; } = new USBPipe();
        public USBPipe InPipe { get; } = new USBPipe();
    }

    public class USBPipe
    {
        /// <summary>
        /// Hands a frame to the station, which queues its reply.
        /// </summary>
        public void Write(byte[] buffer)
        {
            Station.Receive(buffer);
        }

        /// <summary>
        /// Copies the station's next queued reply into buffer; 0 when none is queued.
        /// </summary>
        public int Read(byte[] buffer, int offset, int length)
        {
            byte[] reply = Station.NextReply();

            if (reply == null)
            {
                return 0;
            }
            int count = Math.Min(length, reply.Length);
            Buffer.BlockCopy(reply, 0, buffer, offset, count);
            return count;
        }
    }
}
