using System;

namespace PDSConfigurationTool
{
    /// <summary>
    /// Thrown when the docking station cannot be found, opened or does not answer as expected.
    /// </summary>
    public class OBRIRODockingStationException : Exception
    {
        public OBRIRODockingStationException(string msg) : base(msg)
        {
        }
    }
}
