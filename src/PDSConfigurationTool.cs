/*
 * Builds and decodes the XML messages exchanged with a docking station over USB, and checks the
 * network settings sent to it. POCT1AMessage writes each message into a memory stream with an
 * XmlWriter and gives it a header whose control id rises with every message built. USBOutMessage
 * then prefixes the bytes with a type and a length and pads them to 32-byte blocks. Replies arrive
 * as 1152-byte USBInMessage buffers; getXMLData strips the per-block prefixes and exposes the
 * payload as a stream, which ExtractAttributes walks to collect the first attribute of named
 * elements. PrimaryDockingInfo carries the settings, and ValidateInput throws on the first
 * malformed address, mask, server name or port.
 */
using System.IO;
using System.Text;
using System.Xml;
using MadWizard.WinUSBNet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace PDSConfigurationTool
{
    public class POCT1AMessage: IPOCT1AMessage
    {
        /// <summary>
        /// Counter for HDR.control_id. Each built message takes the current value and then
        /// increments it, so ids start at 0 and rise per instance across every message type.
        /// </summary>
        private int controlID = 0;

        public USBOutMessage CreateAck()         
        {
            USBOutMessage outMessage;

            using (MemoryStream memStream = new MemoryStream())
            {
                XmlWriter xmlWriter = CreateXmlWriter(memStream);
                // The Create* helper called here ends with Flush; without it the bytes could still
                // sit in the writer's buffer when CreateXmlMessage copies the stream.
                CreateXMLACK(xmlWriter);
                outMessage = CreateXmlMessage(memStream);
            }
            return outMessage;
        }

        /// <summary>
        /// Requests the dock's factory data; the request code DOCKFACTORY goes into the V attribute
        /// of REQ.request_cd.
        /// </summary>
        public USBOutMessage CreateGetDockFactory()
        {
            USBOutMessage outMessage;

            using (MemoryStream memStream = new MemoryStream())
            {
                XmlWriter xmlWriter = CreateXmlWriter(memStream);
                CreateXMLREQ(xmlWriter, "DOCKFACTORY");
                outMessage = CreateXmlMessage(memStream);
            }
            return outMessage;
        }
        /// <summary>
        /// Same shape as CreateGetDockFactory, but with the request code DOCKSETUP.
        /// </summary>
        public USBOutMessage CreateGetDockSetup()
        {
            USBOutMessage outMessage;

            using (MemoryStream memStream = new MemoryStream())
            {
                XmlWriter xmlWriter = CreateXmlWriter(memStream);
                CreateXMLREQ(xmlWriter, "DOCKSETUP");
                outMessage = CreateXmlMessage(memStream);
            }
            return outMessage;
        }

        /// <summary>
        /// Serialises pdInfo as given into a GALDARIX.DOCKSETUP message; no field is checked here,
        /// since ValidateInput is separate.
        /// </summary>
        public USBOutMessage CreateSetDockSetup(PrimaryDockingInfo pdInfo)
        {
            USBOutMessage outMessage;
            using (MemoryStream memStream = new MemoryStream())
            {
                XmlWriter xmlWriter = CreateXmlWriter(memStream);
                CreateXMLSetup(xmlWriter, pdInfo);
                outMessage = CreateXmlMessage(memStream);
            }
            return outMessage;
        }

        /// <summary>
        /// Reads the message until the closing tag named endElement, or to its end when no such tag
        /// comes. For each name in attributes it returns the first XML attribute of a matching
        /// element, at the same index. If several elements match, the last one wins. Names with no
        /// match stay null.
        /// </summary>
        public string[] ExtractAttributes(USBInMessage inMessage, string endElement, string[] attributes)
        {
            bool end = false;
            string[] attributeValues = new string[attributes.Length];

            // getXMLData returns null for a non-XML or bad-length message, and XmlReader.Create
            // throws ArgumentNullException on a null stream.
            XmlReader reader = XmlReader.Create(inMessage.getXMLData);

            while (!end)
            {
                if (!reader.Read() || ((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == endElement)))
                {
                    end = true;
                }
                else
                {
                    // End elements also carry the name but have no attributes, so
                    // MoveToFirstAttribute fails for them and the value already stored stays.
                    for (int i = 0; i < attributes.Length; i++)
                    {
                        if (reader.Name == attributes[i])
                        {
                            // The next Read continues after the element even though the reader
                            // sits on its attribute. Example: an element ACK.type_cd with V="AA"
                            // stores AA.
                            if (reader.MoveToFirstAttribute())
                            {
                                attributeValues[i] = reader.Value;
                            }
                        }
                    }
                }
            }
            return attributeValues;
        }

        /// <summary>
        /// Writes ASCII with a two-space indent and CRLF line breaks. Fragment conformance accepts
        /// the bare root elements written here, and CloseOutput false means closing the writer
        /// would not close memStream.
        /// </summary>
        XmlWriter CreateXmlWriter(Stream stream)
        {
            XmlWriterSettings settings = new XmlWriterSettings
            {
                NewLineChars = "\r\n",
                Indent = true,
                IndentChars = ("  "),
                ConformanceLevel = ConformanceLevel.Fragment,
                CloseOutput = false,
                OmitXmlDeclaration = false,
                Encoding = Encoding.ASCII,
            };

            return XmlWriter.Create(stream, settings);
        }

        /// <summary>
        /// Rewinds first, because the writer leaves Position at the end and a read from there would
        /// copy nothing.
        /// </summary>
        USBOutMessage CreateXmlMessage(MemoryStream memStream)
        {
            memStream.Position = 0;
            byte[] data = new byte[memStream.Length];
            memStream.Read(data, 0, (int)memStream.Length);

            return new USBOutMessage(USBMessage.XMLDATA_MESSAGE, data);
        }

        private void CreateXMLACK(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("ACK.R01"); // Root Element.

            WriteXMLHeader(xmlWriter);

            xmlWriter.WriteStartElement("ACK");
            WriteXMLAttribute(xmlWriter, "ACK.type_cd", "V", "AA");
            WriteXMLAttribute(xmlWriter, "ACK.ack_control_id", "V", "0");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement(); //Root Element.
            xmlWriter.Flush();
        }

        private void CreateXMLREQ(XmlWriter xmlWriter, string requestType)
        {
            xmlWriter.WriteStartElement("REQ.R01"); // Root Element.

            WriteXMLHeader(xmlWriter);

            xmlWriter.WriteStartElement("REQ");
            // Attribute names and values pair by index: V carries the request code, while SN and
            // SV are fixed strings.
            string[] attribute = { "V", "SN", "SV" };
            string[] values = { requestType, "GALDARIX", "1.0" };
            WriteXMLAttributes(xmlWriter, "REQ.request_cd", attribute, values);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement(); //Root Element.
            xmlWriter.Flush();
        }

        private void CreateXMLSetup(XmlWriter xmlWriter, PrimaryDockingInfo pdInfo)
        {
            xmlWriter.WriteStartElement("GALDARIX.DOCKSETUP"); // Root Element.

            WriteXMLHeader(xmlWriter);

            xmlWriter.WriteStartElement("DOCKSETUP");
            string[] attribute = { "V", "SN", "SV" };
            // DHCP travels as the V of DOCKSETUP.dhcp, together with the same SN and SV pair used
            // in requests.
            string[] values = { pdInfo.DHCP, "GALDARIX", "1.0" };
            WriteXMLAttributes(xmlWriter, "DOCKSETUP.dhcp", attribute, values);
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.ip_address", "V", pdInfo.IPAddress);
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.net_mask", "V", pdInfo.NetMask);
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.default_gateway", "V", pdInfo.DefaultGateway);
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.dns", "V", pdInfo.Dns);
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.remote_ip_address", "V", pdInfo.RemoteIPAddress);
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.remote_port", "V", pdInfo.RemotePort);
            // Version and build date are sent empty; SoftwareVersion and SoftwareBuildDate in
            // pdInfo are not read here.
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.version", "V", "");
            WriteXMLAttribute(xmlWriter, "DOCKSETUP.build_date", "V", "");
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement(); //Root Element.
            xmlWriter.Flush();
        }

        /// <summary>
        /// Writes one element with attribute i set to values[i]; values needs at least
        /// attributes.Length entries or the indexing throws IndexOutOfRangeException.
        /// </summary>
        private void WriteXMLAttributes(XmlWriter xmlWriter, string startElement, string[] attributes, string[] values)
        {
            xmlWriter.WriteStartElement(startElement);
            for (int i = 0; i < attributes.Length; i++)
            {
                xmlWriter.WriteAttributeString(attributes[i], values[i]);
            }
            xmlWriter.WriteEndElement();
        }

        private void WriteXMLAttribute(XmlWriter xmlWriter, string startElement, string attribute, string value)
        {
            xmlWriter.WriteStartElement(startElement);
            xmlWriter.WriteAttributeString(attribute, value);
            xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Every message built here starts with this HDR block, so each Create* call uses up one
        /// control id whether or not the message is ever sent.
        /// </summary>
        private void WriteXMLHeader(XmlWriter xmlWriter) 
        {
            xmlWriter.WriteStartElement("HDR");
            WriteXMLAttribute(xmlWriter, "HDR.control_id", "V", (controlID++).ToString());
            WriteXMLAttribute(xmlWriter, "HDR.version_id", "V", "POCT1");
            // Uses local time; zzz appends the UTC offset in +hh:mm form.
            WriteXMLAttribute(xmlWriter, "HDR.creation_dttm", "V", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"));
            xmlWriter.WriteEndElement();    //HDR
        }
    }

    /// <summary>
    /// A plain bag of dock settings stored as strings. CreateSetDockSetup sends DHCP through
    /// RemotePort, ValidateInput checks the address fields and the port, and nothing here converts
    /// values.
    /// </summary>
    public class PrimaryDockingInfo
    {
        public string SerialNumber { get; set; }
        public string MACAddress { get; set; }
        public string DHCP { get; set; }
        public string IPAddress { get; set; }
        public string NetMask { get; set; }
        public string DefaultGateway { get; set; }
        public string Dns { get; set; }
        public string RemoteIPAddress { get; set; }
        public string RemotePort { get; set; }
        public string SoftwareVersion { get; set; }
        public string SoftwareBuildDate { get; set; }
    }

    public class USBMessage
    {
        /// <summary>
        /// The heartbeat that PollForUSBMessage writes. Only XMLDATA_MESSAGE is read below.
        /// </summary>
        public const uint POLL_MESSAGE = 0x0FFFFFFD;
        /// <summary>
        /// Type tag that POCT1AMessage writes into every outgoing buffer, and the only type
        /// getXMLData accepts.
        /// </summary>
        public const uint XMLDATA_MESSAGE = 0x01112451;
        /// <summary>
        /// 36 blocks of 32 bytes, the layout getXMLData copies from.
        /// </summary>
        public const int IN_MESSAGE_SIZE = 1152;
    }
    
    public class USBOutMessage : USBMessage
    {
        /// <summary>
        /// Wire buffer: a 4-byte type, a 4-byte payload length, the payload, then zero padding up
        /// to a multiple of 32 bytes.
        /// </summary>
        private byte[] outData;

        public USBOutMessage(uint messageType, byte[] data)
        {
            if (data != null)
            {
                // Padding always adds 1 to 32 bytes. For 100 bytes of data: 8+100=108, 108%32=12,
                // so 20 pad bytes and 128 in total. For 24 bytes: 8+24=32, which still gets a full
                // extra 32 for 64.
                outData = new byte[8 + data.Length + (32 - ((8 + data.Length) % 32))];
                // BitConverter uses the machine's byte order, which is little-endian on x86 and
                // x64.
                Buffer.BlockCopy(BitConverter.GetBytes(messageType), 0, outData, 0, sizeof(uint));
                Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, outData, sizeof(uint), sizeof(uint));
                Buffer.BlockCopy(data, 0, outData, 8, data.Length);
            }
            else
            {
                // A null payload still yields one 32-byte block carrying the type and a zero
                // length.
                outData = new byte[32];
                Buffer.BlockCopy(BitConverter.GetBytes(messageType), 0, outData, 0, sizeof(uint));
                Buffer.BlockCopy(BitConverter.GetBytes(0), 0, outData, sizeof(uint), sizeof(uint));
            }
        }

        /// <summary>
        /// Returns the internal array itself, not a copy, so writing to it changes the message.
        /// </summary>
        public byte[] GetBuffer()
        {
            return outData;
        }

        public int Length
        {
            get
            {
                if (outData != null)
                {
                    return outData.Length;
                }
                return 0;
            }
        }
    }

    public class USBInMessage : USBMessage 
    {
		/// <summary>
		/// Nothing in this class fills it; received data has to be written through the array that
		/// GetBuffer returns.
		/// </summary>
		byte[] dataBuffer = new byte[IN_MESSAGE_SIZE];
		
        private MemoryStream xmlDataStream = null;
        
        /// <summary>
        /// Type and length sit at offsets 4 and 8, after the first block's 4-byte prefix, unlike
        /// USBOutMessage where they start at 0.
        /// </summary>
        uint type { get { return BitConverter.ToUInt32(dataBuffer, 4);  } }
        uint lenght { get { return BitConverter.ToUInt32(dataBuffer, 8); } }

        public MemoryStream getXMLData
        {
            get
            {
                if (xmlDataStream != null)
                {
                    return xmlDataStream;
                }
                if (type != XMLDATA_MESSAGE)
                {
                    return null;
                }

                // Payload area: 36 blocks times 28 usable bytes gives 1008 bytes, and its first 8
                // bytes repeat the type and length.
                const int dataSize = 28 * 36;
                // lenght counts a trailing byte that is dropped. Because it is unsigned, 0 is
                // rejected before lenght - 1 could wrap, and the upper bound of 1001 keeps 8 +
                // 1000 bytes inside the 1008-byte area.
                if (lenght < 1 || lenght - 1 > dataSize - 8)
                {
                    return null;
                }
                byte[] xmlBuffer = new byte[dataSize];
                byte[] retBuffer;

                // Drops bytes 0-3 of each 32-byte block: bytes 4-31 of block i land at 28*i, so
                // block 0 yields the type and length at 0-7 and the payload starts at 8.
                for (int i = 0; i < 36; i++)
                {
                    Buffer.BlockCopy(dataBuffer, 32 * i + 4, xmlBuffer, 28 * i, 28);
                }
              
                //nelze parsovat znak \0
                retBuffer = new byte[lenght - 1];
                // Example: lenght 101 copies xmlBuffer[8..107], which is 100 bytes and leaves out
                // the final byte.
                Buffer.BlockCopy(xmlBuffer, 8, retBuffer, 0, (int)lenght - 1);
                return new MemoryStream(retBuffer);
            }
        }

        /// <summary>
        /// The same array the getters read; write the received 1152 bytes into it before reading
        /// getXMLData.
        /// </summary>
        public byte[] GetBuffer()
        {
            return dataBuffer;
        }
    }


    public static class USBSetupAPI
    {
        /// <summary>
        /// Wraps the array WinUSBNet returns for the given device interface GUID string, so callers
        /// cannot replace its entries.
        /// </summary>
        public static ReadOnlyCollection<USBDeviceInfo> ListUSBDevices(string guid)
        {
            return Array.AsReadOnly(USBDevice.GetDevices(guid));
        }
    }

    public class ValidateInput: IValidateInput
    {
        /// <summary>
        /// Thrown by every check below; its message names the field through the field argument.
        /// </summary>
        public class ValidateError : Exception
        {
            public ValidateError(string msg) : base(msg)
            {
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, so each call reports only one error.
        /// </summary>
        public void ValidateAll(PrimaryDockingInfo pdInfo)
        {
            ValidateIP(pdInfo.IPAddress, "IP Address");
            // The mask gets the same parse as an address, so any text IPAddress.Parse accepts
            // passes, IPv4 or IPv6.
            ValidateSubnet(pdInfo.NetMask, "Subnet Mask");
            ValidateIP(pdInfo.DefaultGateway, "Default Gateway");
            ValidateIP(pdInfo.Dns, "DNS");
            ValidateOR(pdInfo);
        }

        public void ValidateOR(PrimaryDockingInfo pdInfo)
        {
            ValidateServer(pdInfo.RemoteIPAddress, "O.R. Server");
            ValidatePort(pdInfo.RemotePort, "O.R. Port");
        }

        /// <summary>
        /// Requires at least one ASCII letter and nothing else; the regex is rebuilt on every call.
        /// </summary>
        static bool IsAlpha(string input)
        {
            const string alpha = "^[a-zA-Z]+$";
            Regex rgx = new Regex(alpha);

            return rgx.IsMatch(input);
        }

        /// <summary>
        /// Any exception from IPAddress.Parse, including ArgumentNullException on null and
        /// FormatException on bad text, becomes false.
        /// </summary>
        bool CheckIPAdress(string ipStr)
        {
            bool result = true;
            try
            {
                System.Net.IPAddress.Parse(ipStr);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Accepts anything Uri.CheckHostName classifies other than Unknown, which is what it
        /// returns for null or empty input.
        /// </summary>
        bool CheckHostname(string name)
        {
           
            UriHostNameType type = Uri.CheckHostName(name);

            //kontrola, aby se nejednalo o ip adresu.
            if (type == UriHostNameType.Dns)
            {
                string[] names = name.Split('.');
                if(names.Length == 4)
                {
                    return IsAlpha(names.Last());
                }
            }
            return type != UriHostNameType.Unknown;
        }

        void ValidateIP(string ipStr, string field)
        {
            if (!CheckIPAdress(ipStr))
            {
                throw new ValidateError(string.Format("Failure - Field '{0}' does not contain a valid ip address.", field));
            }
        }

        void ValidateSubnet(string subnet, string field)
        {
            if (!CheckIPAdress(subnet))
            {
                throw new ValidateError(string.Format("Failure - Field '{0}' does not contain a valid subnet mask.", field));
            }
        }

        void ValidateServer(string server, string field)
        {
            if (!CheckHostname(server))
            {
                throw new ValidateError(string.Format("Failure - Field '{0}' does not contain a valid hostname/ip address.", field));
            }
        }

        /// <summary>
        /// ushort.TryParse limits the port to 0-65535: 8080 passes, while 70000 or empty text
        /// fails, and 0 is accepted.
        /// </summary>
        void ValidatePort(string port, string field)
        {
            ushort portNumber;
            if (!ushort.TryParse(port, out portNumber))
            {
                throw new ValidateError(string.Format("Failure - Field '{0}' does not contain a valid port.", field));
            }
        }
    }
}
