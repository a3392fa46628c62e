/*
 * Checks, without the station, how messages are framed and unpacked, what the POCT1A messages
 * carry and which input the validators accept. InFrame builds incoming frames in the block layout
 * by hand and OutXml unpacks outgoing ones, so each test compares raw bytes or parsed XML against
 * fixed values. The validator tests read the thrown ValidateError's message to tell which field
 * was refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using PDSConfigurationTool;
using Xunit;

namespace PDSConfigurationTool.Tests
{
    /// <summary>
    /// The frames, the XML messages and the input rules that the jobs rest on.
    /// </summary>
    public class MessageTests
    {
        /// <summary>
        /// An incoming frame: type, length and payload spread over the 28-byte rests of 36 blocks,
        /// whose first 4 bytes are filled with 0xFF.
        /// </summary>
        private static USBInMessage InFrame(uint type, uint length, string xml)
        {
            // Header and XML are first laid out in one run, then cut into 28-byte pieces; 28 × 36
            // gives 1008 bytes, of which 1000 are left for XML after the 8-byte header.
            byte[] payload = new byte[28 * 36];
            BitConverter.GetBytes(type).CopyTo(payload, 0);
            BitConverter.GetBytes(length).CopyTo(payload, 4);
            Encoding.ASCII.GetBytes(xml).CopyTo(payload, 8);

            USBInMessage message = new USBInMessage();
            byte[] frame = message.GetBuffer();
            for (int i = 0; i < 36; i++)
            {
                // The 4 skipped bytes of each block get 0xFF so that, if the decoder counted them
                // as payload, the XML would come out corrupt and the test would fail.
                Array.Fill(frame, (byte)0xFF, 32 * i, 4);
                Buffer.BlockCopy(payload, 28 * i, frame, 32 * i + 4, 28);
            }
            return message;
        }

        private static XElement OutXml(USBOutMessage message)
        {
            byte[] frame = message.GetBuffer();
            // Outgoing frames are read as one run, with the length at bytes 4 to 7 and the XML
            // from byte 8, and no 32-byte blocks to skip.
            return XElement.Parse(Encoding.ASCII.GetString(frame, 8, BitConverter.ToInt32(frame, 4)));
        }

        [Fact]
        public void OutFrameHoldsTypeLengthAndZeroPaddingTo32()
        {
            byte[] data = Enumerable.Repeat((byte)'x', 100).ToArray();
            byte[] frame = new USBOutMessage(USBMessage.XMLDATA_MESSAGE, data).GetBuffer();

            // 8 header bytes plus 100 data bytes make 108, which is padded with zeros to the next
            // multiple of 32, 128.
            Assert.Equal(128, frame.Length);
            Assert.Equal(USBMessage.XMLDATA_MESSAGE, BitConverter.ToUInt32(frame, 0));
            Assert.Equal(100, BitConverter.ToInt32(frame, 4));
            Assert.Equal(data, frame.Skip(8).Take(100));
            Assert.All(frame.Skip(108), b => Assert.Equal(0, b));
        }

        [Fact]
        public void InFrameUnpacksXmlAcrossBlocks()
        {
            string xml = "<A>" + new string('y', 90) + "</A>";

            // The length counts the trailing \0, which the unpacked XML no longer has.
            Assert.Equal(xml, new StreamReader(InFrame(USBMessage.XMLDATA_MESSAGE, (uint)xml.Length + 1, xml + "\0").getXMLData).ReadToEnd());
            // A poll frame, a zero length and a length of 1002, past the 1000 bytes of room, all
            // yield null.
            Assert.Null(InFrame(USBMessage.POLL_MESSAGE, (uint)xml.Length + 1, xml).getXMLData);
            Assert.Null(InFrame(USBMessage.XMLDATA_MESSAGE, 0, xml).getXMLData);
            Assert.Null(InFrame(USBMessage.XMLDATA_MESSAGE, 1002, xml).getXMLData);
        }

        [Fact]
        public void MessagesGetNewControlIdsAndSetupSendsNoVersion()
        {
            POCT1AMessage poct1aMessage = new POCT1AMessage();
            XElement ack = OutXml(poct1aMessage.CreateAck());
            XElement setup = OutXml(poct1aMessage.CreateSetDockSetup(new PrimaryDockingInfo
            {
                DHCP = "OFF", IPAddress = "192.0.2.10", RemotePort = "4000", SoftwareVersion = "2.1.0", SoftwareBuildDate = "2026-01-15"
            }));
            Func<XElement, string, string> value = (xml, name) => (string)xml.Descendants(name).Single().Attribute("V");

            // One POCT1AMessage numbers what it creates from 0 upwards: the ack gets 0 and the
            // setup after it gets 1.
            Assert.Equal("0", value(ack, "HDR.control_id"));
            Assert.Equal("1", value(setup, "HDR.control_id"));
            // Version and build date go out empty even though the info holds them.
            Assert.Equal(
                new[] { "OFF", "192.0.2.10", "4000", "", "" },
                new[] { "dhcp", "ip_address", "remote_port", "version", "build_date" }.Select(name => value(setup, "DOCKSETUP." + name)));
        }

        [Fact]
        public async Task ExtractAttributesTakesTheLastMatchLeavesMissingNamesNullAndStopsAtTheEndOfInput()
        {
            string xml = "<R><E.a V=\"1\"/><E.a V=\"2\"/></R>";

            // E.a occurs twice and the later value 2 wins; E.b is absent and stays null.
            Assert.Equal(
                new[] { "2", null },
                new POCT1AMessage().ExtractAttributes(InFrame(USBMessage.XMLDATA_MESSAGE, (uint)xml.Length + 1, xml), "R", new[] { "E.a", "E.b" }));

            // A reply without the expected closing tag ends at the end of input.
            Task<string[]> otherReply = Task.Run(() =>
                new POCT1AMessage().ExtractAttributes(InFrame(USBMessage.XMLDATA_MESSAGE, (uint)xml.Length + 1, xml), "S", new[] { "E.a" }));
            // The 10-second race makes a hang fail the test instead of blocking the run.
            Assert.Same(otherReply, await Task.WhenAny(otherReply, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal(new[] { "2" }, await otherReply);
        }

        [Fact]
        public void ValidateAllReportsTheFirstFailingField()
        {
            PrimaryDockingInfo info = new PrimaryDockingInfo
            {
                IPAddress = "192.0.2.10", NetMask = "mask", DefaultGateway = "192.0.2.1", Dns = "dns", RemoteIPAddress = "or.example", RemotePort = "4000"
            };

            // The mask "mask" is refused before the equally bad Dns "dns" is checked, so only the
            // first failure is reported.
            Assert.Equal("Failure - Field 'Subnet Mask' does not contain a valid subnet mask.",
                Assert.Throws<ValidateInput.ValidateError>(() => new ValidateInput().ValidateAll(info)).Message);
        }

        [Fact]
        public void ValidateORTakesHostsAndAddressesAndRefusesBadServersAndPorts()
        {
            ValidateInput validateInput = new ValidateInput();

            validateInput.ValidateOR(new PrimaryDockingInfo { RemoteIPAddress = "or-server.example", RemotePort = "4000" });
            validateInput.ValidateOR(new PrimaryDockingInfo { RemoteIPAddress = "192.0.2.20", RemotePort = "4000" });
            Assert.Contains("'O.R. Server'", Assert.Throws<ValidateInput.ValidateError>(() =>
                validateInput.ValidateOR(new PrimaryDockingInfo { RemoteIPAddress = "1.2.3.999", RemotePort = "4000" })).Message);
            // 65536 is one past the highest port, 65535; an empty port is refused too.
            Assert.Contains("'O.R. Port'", Assert.Throws<ValidateInput.ValidateError>(() =>
                validateInput.ValidateOR(new PrimaryDockingInfo { RemoteIPAddress = "192.0.2.20", RemotePort = "65536" })).Message);
            Assert.Contains("'O.R. Port'", Assert.Throws<ValidateInput.ValidateError>(() =>
                validateInput.ValidateOR(new PrimaryDockingInfo { RemoteIPAddress = "192.0.2.20", RemotePort = "" })).Message);
        }
    }
}
