/*
 * Reads commands from standard input, one per line, until "exit" or the end of input, and runs
 * each against one docking-station connection. A single PrimaryDockingInfo is shared across
 * commands: "read" replaces it with the station's settings and prints every public property by
 * reflection, "set" writes one property by name, and "save" validates it and sends it.
 * Docking-station and validation errors are printed and the loop reads the next line, while any
 * other exception ends Main.
 */
using System;
using System.Reflection;

namespace PDSConfigurationTool
{
    /// <summary>
    /// The start: runs the typed commands read from standard input, one a line, until "exit" or
    /// the end of input.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            IDockstationCommunication communication = new DockingstationCommunication(new POCT1AMessage());
            IValidateInput validateInput = new ValidateInput();
            // Until a read replaces it, "set" and "save" work on this fresh, unfilled object.
            PrimaryDockingInfo pdInfo = new PrimaryDockingInfo();
            string line;

            while ((line = Console.ReadLine()) != null && line != "exit")
            {
                // "set NAME VALUE": the value is the rest of the line.
                string[] words = line.Split(' ', 3);

                try
                {
                    // An empty line splits into one empty word and falls through to the usage
                    // text.
                    switch (words[0])
                    {
                        case "connect":
                            communication.USBConnect();
                            Console.WriteLine("Connected");
                            break;
                        case "keepalive":
                            communication.KeepAlive();
                            Console.WriteLine("Alive");
                            break;
                        case "read":
                            pdInfo = communication.ReadSettings();
                            foreach (PropertyInfo property in typeof(PrimaryDockingInfo).GetProperties())
                            {
                                Console.WriteLine("{0}: {1}", property.Name, property.GetValue(pdInfo));
                            }
                            break;
                        case "set" when words.Length > 1:
                            PropertyInfo setting = typeof(PrimaryDockingInfo).GetProperty(words[1]);
                            if (setting == null)
                            {
                                Console.WriteLine("No setting named '{0}'", words[1]);
                                break;
                            }
                            // A name given with no value sets the empty string.
                            setting.SetValue(pdInfo, words.Length > 2 ? words[2] : "");
                            break;
                        case "save":
                            // With DHCP on, the station's own addresses come from DHCP.
                            if (pdInfo.DHCP == "ON")
                            {
                                validateInput.ValidateOR(pdInfo);
                            }
                            else
                            {
                                validateInput.ValidateAll(pdInfo);
                            }
                            // Reached only when validation did not throw; a ValidateError skips
                            // the send and is printed by the catch below.
                            communication.SaveSettings(pdInfo);
                            Console.WriteLine("Saved");
                            break;
                        default:
                            Console.WriteLine("Commands: connect, keepalive, read, set NAME VALUE, save, exit");
                            break;
                    }
                }
                catch (OBRIRODockingStationException e)
                {
                    Console.WriteLine(e.Message);
                }
                catch (ValidateInput.ValidateError e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
