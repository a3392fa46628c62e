/*
 * Talks to a single docking station over WinUSB by trading fixed-size message buffers that an
 * injected IPOCT1AMessage builds and parses. Each public operation opens the device anew, works
 * only on its first interface and disposes it in a finally block, so no connection survives
 * between calls. Each exchange writes one buffer to OutPipe and then reads one IN_MESSAGE_SIZE
 * buffer from InPipe. Each reply that is parsed is answered with an ACK, whose own reply is read
 * and then dropped so the next request starts in step.
 */
using MadWizard.WinUSBNet;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

namespace PDSConfigurationTool
{
    public class DockingstationCommunication : IDockstationCommunication
    {
        /// <summary>
        /// Device interface GUID passed to USBSetupAPI.ListUSBDevices; only devices registered
        /// under this GUID are found by OpenUSBDriver.
        /// </summary>
        private const string PrimaryDocking201DMGuid = "{36539fe6-13b0-4885-b64f-1d8f5b2ffa9c}";

        /// <summary>
        /// All message building and attribute parsing goes through this object; this class only
        /// moves buffers and checks element names and counts.
        /// </summary>
        private IPOCT1AMessage Poct1aMessage { get; set; }

        public DockingstationCommunication(IPOCT1AMessage poct1AMessage)
        {
            Poct1aMessage = poct1AMessage;
        }

        /// <summary>
        /// Polls the station so it stays connected; any XML it returns is dropped, and a missing
        /// reply is not an error here.
        /// </summary>
        public void KeepAlive()
        {
            USBDevice device = null;

            try
            {
                device = OpenUSBDriver();

                // maxRetry 1 allows up to two polls: retry 0 passes the 0 < 1 test, then 1 < 1
                // fails.
                PollForUSBMessage(device.Interfaces.First(), 1);
            }
            finally
            {
                if (device != null)
                    CloseUSBDriver(device);
            }
        }

        public void USBConnect()
        {
            USBOutMessage outMsg;
            USBInMessage inMsg;
            USBDevice device = null;

            try
            {
                device = OpenUSBDriver();

                // maxRetry 2 allows up to three polls, each after a 200 ms sleep; null means none
                // of them returned XML.
                MemoryStream responseXml = PollForUSBMessage(device.Interfaces.First(), 2);

                if (responseXml == null)
                {
                    throw new OBRIRODockingStationException("Unable to connect to 201 dockingstation");
                }

                XmlReader reader = XmlReader.Create(responseXml);

                // IsStartElement moves past non-content nodes such as an XML declaration, so the
                // test sees the first real element.
                reader.Read();
                if (!(reader.IsStartElement() && (reader.Name == "HEL.R01")))
                {
                    throw new OBRIRODockingStationException("Expected Hello");
                }

                USBInterface iface = device.Interfaces.First();

                // send ACK for Hello message
                outMsg = Poct1aMessage.CreateAck();
                // The reply to this ACK is expected to carry the unsolicited device status, which
                // is parsed below.
                iface.OutPipe.Write(outMsg.GetBuffer());
                inMsg = new USBInMessage();
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);

                // "read" Unsolicated DST.R01 info
                reader = XmlReader.Create(inMsg.getXMLData);
                reader.Read();
                if (!(reader.IsStartElement() && (reader.Name == "DST.R01")))
                {
                    throw new OBRIRODockingStationException("Expected DeviceStatus");
                }

                // send ACK for DeviceStatus message
                outMsg = Poct1aMessage.CreateAck();
                // The reply read after this second ACK is not examined; it is only taken off the
                // pipe.
                iface.OutPipe.Write(outMsg.GetBuffer());
                inMsg = new USBInMessage();
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);
            }
            finally
            {
                if (device != null)
                    CloseUSBDriver(device);
            }
        }

        /// <summary>
        /// Builds a PrimaryDockingInfo from two request and reply rounds, factory data and then
        /// setup data, each followed by an ACK.
        /// </summary>
        public PrimaryDockingInfo ReadSettings()
        {
            USBOutMessage outMsg;
            USBInMessage inMsg;
            USBDevice device = null;
            
            try
            {
                device = OpenUSBDriver();

                USBInterface iface = device.Interfaces.First();

                // Get DockFactory single dock attributes
                outMsg = Poct1aMessage.CreateGetDockFactory();
                iface.OutPipe.Write(outMsg.GetBuffer());
                inMsg = new USBInMessage();
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);

                string[] dockFactoryAttributes = new string[] {
                    "DOCKFACTORY.serial_nbr",      // serial number
                    "DOCKFACTORY.MAC_adr"          // MAC address
                };

                // Values come back in the order of dockFactoryAttributes, so index 0 is the serial
                // number and index 1 is the MAC address.
                string[] resultList = Poct1aMessage.ExtractAttributes(inMsg, "GALDARIX.DOCKFACTORY", dockFactoryAttributes);
                
                PrimaryDockingInfo info = new PrimaryDockingInfo();

                if (resultList.Length == 2) // all elements extracted as expected
                {
                    info.SerialNumber = resultList[0];
                    info.MACAddress = resultList[1];
                }
                else
                {
                    throw new OBRIRODockingStationException("Expected GALDARIX.DOCKFACTORY");
                }

                // Send ACK that we've received the message
                outMsg = Poct1aMessage.CreateAck();
                iface.OutPipe.Write(outMsg.GetBuffer());
                inMsg = new USBInMessage();
                // The reply to this ACK is read and dropped so that the DockSetup reply read next
                // is not mixed up with it.
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);

                // Get DockSetup single dock attributes
                outMsg = Poct1aMessage.CreateGetDockSetup();
                iface.OutPipe.Write(outMsg.GetBuffer());
                inMsg = new USBInMessage();
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);

                // The order of this array sets the index mapping used below; adding or moving an
                // entry means changing both the count of 9 and the assignments.
                string[] dockSetupAttributes = new string[] {
                    "DOCKSETUP.dhcp",              // DHCP status "OFF" || "ON"
                    "DOCKSETUP.ip_address",        // IP address
                    "DOCKSETUP.net_mask",          // Subnet mask 
                    "DOCKSETUP.default_gateway",   // Gateway 
                    "DOCKSETUP.dns",               // DNS
                    "DOCKSETUP.remote_ip_address", // Remote IP address
                    "DOCKSETUP.remote_port",       // Remote port
                    "DOCKSETUP.version",           // Software version
                    "DOCKSETUP.build_date"
                };


                resultList = Poct1aMessage.ExtractAttributes(inMsg, "GALDARIX.DOCKSETUP", dockSetupAttributes);
                // Any count other than 9, such as when an attribute is missing from the reply,
                // makes the whole read fail instead of leaving fields partly filled.
                if (resultList.Length == 9)
                {
                    info.DHCP                   = resultList[0];
                    info.IPAddress              = resultList[1];
                    info.NetMask                = resultList[2];
                    info.DefaultGateway         = resultList[3];
                    info.Dns                    = resultList[4];
                    info.RemoteIPAddress        = resultList[5];
                    info.RemotePort             = resultList[6];
                    info.SoftwareVersion        = resultList[7];
                    info.SoftwareBuildDate      = resultList[8];
                }
                else
                {
                    throw new OBRIRODockingStationException("Expected GALDARIX.DOCKSETUP");
                }

                // Send ACK that we've received the message
                outMsg = Poct1aMessage.CreateAck();
                iface.OutPipe.Write(outMsg.GetBuffer());
                inMsg = new USBInMessage();
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);
                
                return info;
            }
            finally
            {
                if (device != null)
                    CloseUSBDriver(device);
            }
        }

        public void SaveSettings(PrimaryDockingInfo pdInfo)
        {
            USBOutMessage outMsg;
            USBInMessage inMsg;
            USBDevice device = null;

            try
            {
                device = OpenUSBDriver();

                USBInterface iface = device.Interfaces.First();

                // start a transfer 
                outMsg = Poct1aMessage.CreateSetDockSetup(pdInfo);
                iface.OutPipe.Write(outMsg.GetBuffer());

                inMsg = new USBInMessage();
                // Exactly one reply buffer is read for the set request; no ACK is sent back in
                // this method.
                iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE);

                XmlReader reader = XmlReader.Create(inMsg.getXMLData);
            }
            finally
            {
                if (device != null)
                    CloseUSBDriver(device);
            }
        }


        /// <summary>
        /// Returns the first XML payload seen within maxRetry + 1 polls, or null if none arrives; a
        /// short read throws at once instead of retrying.
        /// </summary>
        private MemoryStream PollForUSBMessage(USBInterface iface, int maxRetry)
        {
            int retry = 0;
            USBInMessage inMsg;
            // Built once with a null payload and resent on every pass of the loop.
            USBOutMessage heartBeatMessage = new USBOutMessage(USBMessage.POLL_MESSAGE, null);

            do
            {
                // The delay comes before each poll, including the first, so one call takes at
                // least 200 ms.
                Thread.Sleep(200);
                iface.OutPipe.Write(heartBeatMessage.GetBuffer());
                inMsg = new USBInMessage();

                // raise an exception if we could not read the specified amount of data from device
                if (iface.InPipe.Read(inMsg.GetBuffer(), 0, USBMessage.IN_MESSAGE_SIZE) != USBMessage.IN_MESSAGE_SIZE)
                {
                    throw new OBRIRODockingStationException("device read failed");
                }

                MemoryStream responseXml = inMsg.getXMLData;
                // A null stream means the reply held no XML, so the loop polls again.
                if (responseXml != null)
                {
                    return responseXml;
                }
            }
            while (retry++ < maxRetry);

            return null;
        }

        /// <summary>
        /// Opens the device only when exactly one matching station is attached; zero and several
        /// both throw, so the tool never has to pick between stations.
        /// </summary>
        private USBDevice OpenUSBDriver()
        {
            ReadOnlyCollection<USBDeviceInfo> devices = USBSetupAPI.ListUSBDevices(PrimaryDocking201DMGuid);

            if (devices == null || devices.Count == 0)
            {
                throw new OBRIRODockingStationException("No connected 201 dockingstation found");
            }
            else if (devices.Count > 1)
            {
                throw new OBRIRODockingStationException("More than one 201 dockingstation connected");
            }

            // connect to the USB device
            USBDevice device = new USBDevice(devices[0]);

            if (device == null)
            {
                throw new OBRIRODockingStationException("Unable to open 201 dockingstation USB driver");
            }
            return device;
        }

        /// <summary>
        /// Releases the WinUSB handle; each public method calls this from its finally block so that
        /// a failed exchange still frees the device.
        /// </summary>
        private void CloseUSBDriver(USBDevice device)
        {
            device.Dispose();
        }

    }
}
