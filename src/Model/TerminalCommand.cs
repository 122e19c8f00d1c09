/*
 * Builds the byte sequences sent as text to a device console. These cover boot-loader commands
 * that fetch an image by TFTP and program it into NAND, shell commands that stop processes or run
 * test programs, and single key presses. Each method returns a new array: the two single-key
 * methods build theirs directly, and the rest encode a string as ASCII. Most strings end in a line
 * feed, so the console runs them as soon as they are sent. The flash commands chain several steps
 * on one line, separated by semicolons.
 */
using System.Text;

namespace MELSAVEL.CSU3.FCT.Model
{
    class TerminalCommand
    {
        //----------------------------------------------------------------------
        // Static Command
        //----------------------------------------------------------------------
        public static byte[] Enter()
        {
            return new byte[] { 0x0D };
        }

        /// <summary>
        /// Runs every image step of the single-image methods below on one line, in the same order
        /// with the same offsets and sizes, and then ends with reset. Each step loads the file into
        /// RAM at one fixed address, erases a NAND range, then writes that range from RAM. The
        /// erase and the write share offset and size, so exactly the erased range is written.
        /// </summary>
        public static byte[] FtpDownload()
        {
            return StringToAsciiBytes("tftp 0x80000000 MLO;" +
                                        "nand erase 0x00000000 0x00080000;" +
                                        "nand write 0x80000000 0x00000000 0x00080000;" +

                                        "tftp 0x80000000 u-boot.img;" +
                                        "nand erase 0x00080000 0x00100000;" +
                                        "nand write 0x80000000 0x00080000 0x00100000;" +

                                        "tftp 0x80000000 am335x-evm.dtb;" +
                                        "nand erase 0x00300000 0x00080000;" +
                                        "nand write 0x80000000 0x00300000 0x00080000;" +

                                        "tftp 0x80000000 zimage;" +
                                        "nand erase 0x00400000 0x00A00000;" +
                                        "nand write 0x80000000 0x00400000 0x00A00000;" +

                                        "tftp 0x80000000 ramdisk.gz;" +
                                        "nand erase 0x03000000 0x03000000;" +
                                        "nand write 0x80000000 0x03000000 0x03000000; " +

                                        "tftp 0x80000000 FactoryDefaultConfig.bin;" +
                                        "nand erase 0x09000000 0x00600000;" +
                                        "nand write 0x80000000 0x09000000 0x00600000;" +
                                        "nand erase 0x09600000 0x00600000;" +
                                        "nand write 0x80000000 0x09600000 0x00600000;" +
                                        "nand erase 0x09c00000 0x00600000;" +
                                        "nand write 0x80000000 0x09c00000 0x00600000;" +

                                        "reset;" +
                                        "\n");
        }

        /// <summary>
        /// The same three steps as the first part of FtpDownload, without the closing reset.
        /// </summary>
        public static byte[] FtpMloDownload()
        {
            return StringToAsciiBytes("tftp 0x80000000 MLO;" +
                                        "nand erase 0x00000000 0x00080000;" +
                                        "nand write 0x80000000 0x00000000 0x00080000;" +
                                        "\n");
        }

        /// <summary>
        /// The second image step of FtpDownload on its own, also without reset.
        /// </summary>
        public static byte[] FtpUbootDownload()
        {
            return StringToAsciiBytes("tftp 0x80000000 u-boot.img;" +
                                        "nand erase 0x00080000 0x00100000;" +
                                        "nand write 0x80000000 0x00080000 0x00100000;" +
                                        "\n");

        }

        /// <summary>
        /// The third image step of FtpDownload on its own.
        /// </summary>
        public static byte[] FtpAm335xDownload_evm()
        {
            return StringToAsciiBytes("tftp 0x80000000 am335x-evm.dtb;" +
                                        "nand erase 0x00300000 0x00080000;" +
                                        "nand write 0x80000000 0x00300000 0x00080000;" +
                                        "\n");
        }

        /// <summary>
        /// The fourth image step; its range starts where the third image's range ends.
        /// </summary>
        public static byte[] FtpZimageDownload()
        {
            return StringToAsciiBytes("tftp 0x80000000 zimage;" +
                                        "nand erase 0x00400000 0x00A00000;" +
                                        "nand write 0x80000000 0x00400000 0x00A00000;" +
                                        "\n");
        }

        /// <summary>
        /// The fifth image step; in this one the erase size equals the offset, so the range ends at
        /// twice the offset.
        /// </summary>
        public static byte[] FtpRamdiskDownload()
        {
            return StringToAsciiBytes("tftp 0x80000000 ramdisk.gz;" +
                                        "nand erase 0x03000000 0x03000000;" +
                                        "nand write 0x80000000 0x03000000 0x03000000;" +
                                        "\n");
        }

        /// <summary>
        /// Loads the file once and writes the same RAM contents to three NAND ranges of equal size,
        /// each erased just before its write. Each range starts where the previous one ends.
        /// </summary>
        public static byte[] FtpFactoryDefaultConfigDownload()
        {
            return StringToAsciiBytes("tftp 0x80000000 FactoryDefaultConfig.bin;" +
                                        "nand erase 0x09000000 0x00600000;" +
                                        "nand write 0x80000000 0x09000000 0x00600000;" +
                                        "nand erase 0x09600000 0x00600000;" +
                                        "nand write 0x80000000 0x09600000 0x00600000;" +
                                        "nand erase 0x09c00000 0x00600000;" +
                                        "nand write 0x80000000 0x09c00000 0x00600000;" +
                                        "\n");
        }

        /// <summary>
        /// Erases the whole NAND chip in one command rather than a range, so everything the
        /// download methods write is removed.
        /// </summary>
        public static byte[] EraseMemory()
        {
            return StringToAsciiBytes("nand erase.chip\n");
        }

        /// <summary>
        /// A shell restart command, unlike Reset below, which is the command that closes
        /// FtpDownload.
        /// </summary>
        public static byte[] Reboot()
        {
            return StringToAsciiBytes("reboot\n");
        }

        /// <summary>
        /// The same command that ends FtpDownload, sent on its own line.
        /// </summary>
        public static byte[] Reset()
        {
            return StringToAsciiBytes("reset\n");
        }

        /// <summary>
        /// A single space key press with no line feed.
        /// </summary>
        public static byte[] Space()
        {
            return new byte[] { 0x20 };
        }

        /// <summary>
        /// Commands starting with ./ name a file relative to the working directory, so which file
        /// they run depends on the directory this sets.
        /// </summary>
        public static byte[] ChangeToRootDir()
        {
            return StringToAsciiBytes("cd /root\n");
        }

        /// <summary>
        /// Runs a script from the working directory rather than naming a process.
        /// </summary>
        public static byte[] KillMainProcess()
        {
            return StringToAsciiBytes("./kill.sh\n");
        }

        /// <summary>
        /// pkill stops processes by name.
        /// </summary>
        public static byte[] KillUdhcpcProcess()
        {
            return StringToAsciiBytes("pkill udhcpc\n");
        }

        public static byte[] KillCrondProcess()
        {
            return StringToAsciiBytes("pkill crond\n");
        }


        /// <summary>
        /// The board test methods run the same program from the working directory and differ only
        /// in the argument that picks the test.
        /// </summary>
        public static byte[] CommTest()
        {
            return StringToAsciiBytes("./Module_PCBTest comm\n");
        }

        public static byte[] Ethernet0Test()
        {
            return StringToAsciiBytes("./Module_PCBTest eth0\n");
        }

        public static byte[] Ethernet1Test()
        {
            return StringToAsciiBytes("./Module_PCBTest eth1\n");
        }

        public static byte[] IOTest()
        {
            return StringToAsciiBytes("./Module_PCBTest io\n");
        }

        public static byte[] PrimaryMcuTest()
        {
            return StringToAsciiBytes("./Module_PCBTest primary\n");
        }

        public static byte[] StorageTest()
        {
            return StringToAsciiBytes("./Module_PCBTest storage\n");
        }

        /// <summary>
        /// Unlike the other commands, this is not a path. It ends with two spaces and a carriage
        /// return before the line feed.
        /// </summary>
        public static byte[] CHAdeMOSelfTest()
        {
            return StringToAsciiBytes("sfsft  \r\n");
        }

        /// <summary>
        /// This and the following methods run a second test program, each with its own one-letter
        /// option.
        /// </summary>
        public static byte[] CCSKillAllOtherProcess()
        {
            return StringToAsciiBytes("./PCBATester -k\n");
        }

        public static byte[] CCSEthernetTest()
        {
            return StringToAsciiBytes("./PCBATester -e\n");
        }

        public static byte[] CCSCanBusTest()
        {
            return StringToAsciiBytes("./PCBATester -b\n");
        }

        public static byte[] CCSNTCTest()
        {
            return StringToAsciiBytes("./PCBATester -n\n");
        }

        public static byte[] CCSProximityTest()
        {
            return StringToAsciiBytes("./PCBATester -p\n");
        }

        public static byte[] CCSCPTest()
        {
            return StringToAsciiBytes("./PCBATester -c\n");
        }

        public static byte[] CCSQCA7000Test()
        {
            return StringToAsciiBytes("./PCBATester -q\n");
        }

        public static byte[] CCSSDCardTest()
        {
            return StringToAsciiBytes("./PCBATester -s\n");
        }

        public static byte[] CCSRebootTest()
        {
            return StringToAsciiBytes("./PCBATester -r\n");
        }

        /// <summary>
        /// Encoding.ASCII turns each character into one byte and would replace any non-ASCII
        /// character with '?'; every string passed here is plain ASCII.
        /// </summary>
        private static byte[] StringToAsciiBytes(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

    }
}
