/*
 * Two builders that differ only in the YModem mode they pass to the shared base class constructor.
 */
namespace MELSAVEL.CSU3.FCT.Controller.YModem.Mode
{
    #region CRC

    class CRCBuilder : YModemPacketBase, IYModemPacketBuilder
    {
        public CRCBuilder() : base(YModemMode.CRC)
        { }
    }

    class OneKBuilder : YModemPacketBase, IYModemPacketBuilder
    {
        public OneKBuilder() : base(YModemMode.OneK)
        { }
    }
    #endregion CRC
}
