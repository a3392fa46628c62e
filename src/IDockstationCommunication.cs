/*
 * Declares the dock link: keep-alive, USB connect, and reading or saving settings.
 */
namespace PDSConfigurationTool
{
    public interface IDockstationCommunication
    {
        void KeepAlive();
        void USBConnect();
        PrimaryDockingInfo ReadSettings();
        void SaveSettings(PrimaryDockingInfo pdInfo);
    }
}
