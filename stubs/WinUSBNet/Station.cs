// Stand-in for the docking station behind the USB cable, a device no machine here has. One per
// process: it starts with the constant settings below and keeps what is saved until the process ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace MadWizard.WinUSBNet
{
    internal static class Station
    {
        private const uint PollMessage = 0x0FFFFFFD;
        private const uint XmlDataMessage = 0x01112451;

        private static readonly string[] SetupNames =
        {
            "dhcp", "ip_address", "net_mask", "default_gateway", "dns", "remote_ip_address", "remote_port", "version", "build_date"
        };

        /// <summary>
        /// Values of SetupNames, at the same index. A save replaces the first seven.
        /// </summary>
        private static readonly string[] Setup =
        {
            "OFF", "192.0.2.10", "255.255.255.0", "192.0.2.1", "192.0.2.2", "192.0.2.20", "4000", "2.1.0", "2026-01-15"
        };

        private const string SerialNumber = "PDS201-000123";
        private const string MACAddress = "00-11-22-33-44-55";

        private static readonly Queue<byte[]> replies = new Queue<byte[]>();

        /// <summary>
        /// Root element of the previous reply; null for an empty one.
        /// </summary>
        private static string lastReply;

        /// <summary>
        /// Decodes a frame (uint type, int length, then that many bytes of ASCII XML) and queues
        /// the answer.
        /// </summary>
        public static void Receive(byte[] frame)
        {
            uint type = BitConverter.ToUInt32(frame, 0);
            XElement reply = null;

            if (type == PollMessage)
            {
                reply = new XElement("HEL.R01");
            }
            else if (type == XmlDataMessage)
            {
                reply = Answer(XElement.Parse(Encoding.ASCII.GetString(frame, 8, BitConverter.ToInt32(frame, 4))));
            }
            lastReply = reply?.Name.LocalName;
            replies.Enqueue(Frame(reply));
        }

        public static byte[] NextReply()
        {
            return replies.Count > 0 ? replies.Dequeue() : null;
        }

        private static XElement Answer(XElement message)
        {
            switch (message.Name.LocalName)
            {
                case "ACK.R01":
                    // The handshake: Hello is acknowledged, then the station sends its DeviceStatus.
                    return lastReply == "HEL.R01" ? new XElement("DST.R01") : null;
                case "REQ.R01":
                    switch (Value(message, "REQ.request_cd"))
                    {
                        case "DOCKFACTORY":
                            return new XElement("GALDARIX.DOCKFACTORY", new XElement("DOCKFACTORY",
                                Element("DOCKFACTORY.serial_nbr", SerialNumber),
                                Element("DOCKFACTORY.MAC_adr", MACAddress)));
                        case "DOCKSETUP":
                            return new XElement("GALDARIX.DOCKSETUP", new XElement("DOCKSETUP",
                                SetupNames.Select((name, i) => Element("DOCKSETUP." + name, Setup[i]))));
                    }
                    return null;
                case "GALDARIX.DOCKSETUP":
                    // Version and build date are the station's own.
                    for (int i = 0; i < 7; i++)
                    {
                        Setup[i] = Value(message, "DOCKSETUP." + SetupNames[i]);
                    }
                    return new XElement("ACK.R01");
            }
            return null;
        }

        private static string Value(XElement message, string element)
        {
            return (string)message.Descendants(element).First().Attribute("V");
        }

        private static XElement Element(string name, string value)
        {
            return new XElement(name, new XAttribute("V", value));
        }

        /// <summary>
        /// 36 blocks of 32 bytes; the first 4 bytes of each are not payload. The 28-byte rests
        /// hold the type, the length (the XML's bytes and a trailing \0), the XML and the \0. An
        /// empty reply is a poll message of length 0.
        /// </summary>
        private static byte[] Frame(XElement reply)
        {
            byte[] xml = reply == null ? new byte[0] : Encoding.ASCII.GetBytes(reply.ToString(SaveOptions.DisableFormatting) + "\0");
            byte[] payload = new byte[28 * 36];
            byte[] frame = new byte[32 * 36];

            BitConverter.GetBytes(reply == null ? PollMessage : XmlDataMessage).CopyTo(payload, 0);
            BitConverter.GetBytes(xml.Length).CopyTo(payload, 4);
            xml.CopyTo(payload, 8);
            for (int i = 0; i < 36; i++)
            {
                Buffer.BlockCopy(payload, 28 * i, frame, 32 * i + 4, 28);
            }
            return frame;
        }
    }
}
