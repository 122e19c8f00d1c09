using System.Configuration;

namespace MELSAVEL.CSU3.FCT.Configuration
{
    /// <summary>
    /// The board's network addresses that the Ethernet steps ping, from appSettings in
    /// DCMainBoard.exe.config.
    /// </summary>
    public static class BoardAddress
    {
        public static string Ethernet0
        {
            get { return ConfigurationManager.AppSettings["BoardEthernet0Address"]; }
        }

        public static string Ethernet1
        {
            get { return ConfigurationManager.AppSettings["BoardEthernet1Address"]; }
        }
    }
}
