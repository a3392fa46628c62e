using System;
using System.IO;
using PDSConfigurationTool;
using Xunit;

// The stand-in station is one per process, so the tests take turns with it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDSConfigurationTool.Tests
{
    /// <summary>
    /// The jobs, through the program's own classes, against the stand-in station.
    /// </summary>
    public class StationTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test has its own communication object
        /// while all share the station.
        /// </summary>
        private readonly IDockstationCommunication communication = new DockingstationCommunication(new POCT1AMessage());

        [Fact]
        public void ConnectThenKeepAliveSucceed()
        {
            communication.USBConnect();
            communication.KeepAlive();
        }

        [Fact]
        public void ReadSettingsGivesTheStationsValues()
        {
            // The expected values are the station's starting settings plus its serial number and
            // MAC address.
            PrimaryDockingInfo info = communication.ReadSettings();

            Assert.Equal(
                new[] { "PDS201-000123", "00-11-22-33-44-55", "OFF", "192.0.2.10", "255.255.255.0", "192.0.2.1", "192.0.2.2", "192.0.2.20", "4000", "2.1.0", "2026-01-15" },
                new[] { info.SerialNumber, info.MACAddress, info.DHCP, info.IPAddress, info.NetMask, info.DefaultGateway, info.Dns, info.RemoteIPAddress, info.RemotePort, info.SoftwareVersion, info.SoftwareBuildDate });
        }

        [Fact]
        public void SavedSettingsAreReadBack()
        {
            PrimaryDockingInfo original = communication.ReadSettings();
            PrimaryDockingInfo changed = new PrimaryDockingInfo
            {
                DHCP = "ON", IPAddress = "198.51.100.5", NetMask = "255.255.0.0", DefaultGateway = "198.51.100.1",
                Dns = "198.51.100.2", RemoteIPAddress = "or.example", RemotePort = "5001",
                SoftwareVersion = "9.9", SoftwareBuildDate = "1999-01-01"
            };

            try
            {
                communication.SaveSettings(changed);
                PrimaryDockingInfo read = communication.ReadSettings();

                // Version and build date read back as before, because they are sent empty and the
                // station keeps its own.
                Assert.Equal(
                    new[] { "ON", "198.51.100.5", "255.255.0.0", "198.51.100.1", "198.51.100.2", "or.example", "5001", original.SoftwareVersion, original.SoftwareBuildDate },
                    new[] { read.DHCP, read.IPAddress, read.NetMask, read.DefaultGateway, read.Dns, read.RemoteIPAddress, read.RemotePort, read.SoftwareVersion, read.SoftwareBuildDate });
            }
            finally
            {
                // Restores the station for the tests that expect its starting values.
                communication.SaveSettings(original);
            }
        }

        [Theory]
        [InlineData("0", "No connected 201 dockingstation found")]
        [InlineData("2", "More than one 201 dockingstation connected")]
        public void RefusesWithoutExactlyOneStation(string stations, string message)
        {
            string before = Environment.GetEnvironmentVariable("PDS_STATIONS");
            // GetDevices makes one entry per PDS_STATIONS, so 0 and 2 exercise the two refusals.
            Environment.SetEnvironmentVariable("PDS_STATIONS", stations);
            try
            {
                Assert.Equal(message, Assert.Throws<OBRIRODockingStationException>(() => communication.ReadSettings()).Message);
            }
            finally
            {
                // A null before removes the variable again, which GetDevices reads as one station.
                Environment.SetEnvironmentVariable("PDS_STATIONS", before);
            }
        }

        [Fact]
        public void TypedCommandsRunTheJobs()
        {
            PrimaryDockingInfo original = communication.ReadSettings();
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();

            // With no "exit" line, Main stops when the StringReader reaches its end.
            Console.SetIn(new StringReader("connect\nread\nset Dns 192.0.2.x\nsave\nset Dns 192.0.2.53\nsave\nread\n"));
            Console.SetOut(output);
            try
            {
                Program.Main();
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                communication.SaveSettings(original);
            }
            string[] lines = output.ToString().Split(Environment.NewLine);

            Assert.Equal("Connected", lines[0]);
            // Index 0 is Connected and the read prints 11 lines at 1 to 11, Dns being the seventh;
            // the failed save prints index 12, the good one 13, and the second read fills 14 to
            // 24, putting Dns at 20.
            Assert.Equal("Dns: " + original.Dns, lines[7]);
            // With the starting DHCP value OFF, save runs ValidateAll, which refuses 192.0.2.x, so
            // nothing is sent.
            Assert.Equal("Failure - Field 'DNS' does not contain a valid ip address.", lines[12]);
            Assert.Equal("Saved", lines[13]);
            Assert.Equal("Dns: 192.0.2.53", lines[20]);
        }
    }
}
