/*
 * Hands out YModem packet builders by mode through a single lazily created instance. GetInstance
 * creates that instance on its first call and returns the same one afterwards. The private
 * constructor leaves GetInstance as the only way to obtain it. CreateBuilder returns a new builder
 * on every call.
 */
using MELSAVEL.CSU3.FCT.Controller.YModem.Mode;

namespace MELSAVEL.CSU3.FCT.Controller.YModem
{
    class YModemPacketFactory
    {
        private static YModemPacketFactory singleton = null;

        public static YModemPacketFactory GetInstance()
        {
            if (singleton == null)
            {
                singleton = new YModemPacketFactory();
            }

            return singleton;
        }

        private YModemPacketFactory()
        { }

        /// <summary>
        /// Factory method
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public IYModemPacketBuilder CreateBuilder(YModemMode mode)
        {
            switch (mode)
            {
                case YModemMode.CRC:
                    {
                        return new CRCBuilder();
                    }

                case YModemMode.OneK:
                // Every mode other than CRC gets a OneK builder, including values not listed in
                // the enum.
                default:
                    {
                        return new OneKBuilder();
                    }
            }
        }
    }
}
