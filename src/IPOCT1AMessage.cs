/*
 * Declares builders for outgoing acknowledgement, factory-request, setup-request and setup-write
 * messages, plus a reader that pulls attribute values from incoming ones.
 */
namespace PDSConfigurationTool
{
    public interface IPOCT1AMessage
    {
        USBOutMessage CreateAck();
        USBOutMessage CreateGetDockFactory();
        USBOutMessage CreateGetDockSetup();
        USBOutMessage CreateSetDockSetup(PrimaryDockingInfo pdInfo);
        string[] ExtractAttributes(USBInMessage inMessage, string endElement, string[] attributes);
    }
}
