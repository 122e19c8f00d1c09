/*
 * Creates the packet builder for an XModem mode through one lazily created factory instance.
 * GetInstance makes the instance on its first call and returns that same one afterwards.
 * CreateBuilder returns a new builder on every call, so each caller gets its own packet buffer.
 * Modes other than CRC and OneK, including unlisted values, get the 132-byte Normal builder.
 */
using MELSAVEL.CSU3.FCT.Controller.XModem.Mode;

namespace MELSAVEL.CSU3.FCT.Controller.XModem
{
    /// <summary>
    /// 產生封包的工廠
    /// </summary>
    internal class XModemPacketFactory
    {
        private static XModemPacketFactory singleton = null;

        /// <summary>
        /// 取得此工廠的唯一實例
        /// </summary>
        public static XModemPacketFactory GetInstance()
        {
            if (singleton == null)
            {
                singleton = new XModemPacketFactory();
            }

            return singleton;
        }

        /// <summary>
        /// 私有化的建構子，避免有其他實作嘗試建構
        /// </summary>
        private XModemPacketFactory() { }

        /// <summary>
        /// 根據傳輸模式產生相對應的傳輸封包
        /// </summary>
        /// <param name="mode">CRC、Normal、OneK</param>
        /// <returns>XMODEM傳輸封包實作</returns>
        public IXModemPacketBuilder CreateBuilder(XModemMode mode)
        {
            switch (mode)
            {
                case XModemMode.CRC:
                    return new CRCBuilder();
                case XModemMode.OneK:
                    return new OneKBuilder();
                case XModemMode.Normal:
                    return new NormalBuilder();
                default:
                    return new NormalBuilder();
            }
        }
    }
}
