using System;
using System.Globalization;
using System.Linq;
using System.Text;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.Model;
using Xunit;

namespace DCMainBoard.Tests
{
    public class ModelTests
    {
        [Fact]
        public void FanRequestsGoFromAddress0ToTheFanBoard()
        {
            // 0xAA, source 0x00, slave 0x02, message, length low and high, data, XOR of the data.
            Assert.Equal(new byte[] { 0xAA, 0x00, 0x02, 0x01, 0, 0, 0 }, InternalModuleComm.GetFanBoardFirmwareVersionPacket());
            // Length 1,0 is little-endian, so one data byte. The XOR of the single byte 0x01 is
            // 0x01.
            Assert.Equal(new byte[] { 0xAA, 0x00, 0x02, 0x92, 1, 0, 1, 1 }, InternalModuleComm.GetFanBoarDoSelfTestPacket());
            Assert.Equal(new byte[] { 0xAA, 0x00, 0x02, 0x32, 0, 0, 0 }, InternalModuleComm.GetFanBoardSelfTestStatusPacket());
        }

        [Theory]
        [InlineData(-1, 0, 9, true)]
        [InlineData(1, 0x03, 9, false)]   // another source
        [InlineData(2, 0x02, 9, false)]   // not addressed to 0x00
        [InlineData(3, 0x92, 9, false)]   // another message
        [InlineData(8, 0x00, 9, false)]   // bad checksum
        [InlineData(-1, 0, 6, false)]     // shorter than a frame
        [InlineData(4, 0x05, 9, false)]   // the length field counts more data than came
        public void FanReplyIsReadyOnlyWhenItsFrameChecks(int index, byte value, int length, bool ready)
        {
            // With two data bytes the frame is 9 bytes: index 1 is the source, 2 the target, 3 the
            // message, 4 the length low byte, 8 the checksum. The XOR of 0x03 and 0x05 is 0x06, so
            // 0x00 breaks it.
            var reply = StepTests.Frame(0x32, 0x03, 0x05);
            if (index >= 0) reply[index] = value;

            // A reply is accepted only from slave 0x02 and only for message 0x32.
            Assert.Equal(ready, InternalModuleComm.IsResponsePacketReady(0x02, 0x32, length, reply));
        }

        [Theory]
        [InlineData(2, false, false, true)]
        [InlineData(1, true, true, false)]
        [InlineData(3, false, false, false)]
        public void FanSelfTestStatusIsTheFirstDataByte(byte status, bool allowed, bool success, bool busy)
        {
            // The bytes after the status, 0x05 then 0x01, read little-endian as fail item 0x0105.
            var reply = StepTests.Frame(0x32, status, 0x05, 0x01);

            Assert.Equal(allowed, InternalModuleComm.IsAllowedToDoSelfTest(reply));
            Assert.Equal(success, InternalModuleComm.IsSelfTestSuccess(reply));
            Assert.Equal(busy, InternalModuleComm.IsSelfTestBusy(reply));
            Assert.Equal(0x0105, InternalModuleComm.ParseSelfTestFailItem(reply));
        }

        [Fact]
        public void PackageDownloadIsTheSixImagesInNandOrderThenReset()
        {
            // Empty parts are dropped, so the trailing ";\n" adds nothing.
            Func<byte[], string[]> parts = command => Encoding.ASCII.GetString(command).Split(';')
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            var images = new[]
            {
                TerminalCommand.FtpMloDownload(), TerminalCommand.FtpUbootDownload(), TerminalCommand.FtpAm335xDownload_evm(),
                TerminalCommand.FtpZimageDownload(), TerminalCommand.FtpRamdiskDownload(), TerminalCommand.FtpFactoryDefaultConfigDownload(),
            }.SelectMany(parts);
            var package = parts(TerminalCommand.FtpDownload());

            Assert.Equal(images.Concat(new[] { "reset" }), package);
            // The raw text is checked because parts trims away the final newline.
            Assert.EndsWith("reset;\n", Encoding.ASCII.GetString(TerminalCommand.FtpDownload()));
            long end = 0;
            for (int i = 0; i < package.Length; i++)
            {
                if (!package[i].StartsWith("nand erase ")) continue;
                // Each erase is followed by a write of the same range from RAM, above the last one.
                string range = package[i].Substring("nand erase ".Length);
                Assert.Equal("nand write 0x80000000 " + range, package[i + 1]);
                // Substring(2) drops the "0x" prefix before parsing the hex.
                var offsetAndSize = range.Split(' ').Select(n => long.Parse(n.Substring(2), NumberStyles.HexNumber)).ToArray();
                // Each range starts at or after the end of the one before, so the ranges never
                // overlap.
                Assert.True(offsetAndSize[0] >= end, range);
                end = offsetAndSize[0] + offsetAndSize[1];
            }
        }

        [Theory]
        [InlineData("A\r\nB", 4, "A|B")]
        [InlineData("A\rB\n", 4, "AB|")]
        [InlineData("AB\nC", 2, "AB")]
        public void BoardBytesBecomeTextWithLocalNewLines(string raw, int length, string expected)
        {
            // "\r\n" and "\n" become one local newline, and a lone "\r" is dropped. Only the first
            // length bytes are converted.
            Assert.Equal(expected.Replace("|", Environment.NewLine), new TextProbe().Ascii(raw, length));
        }

        [Theory]
        [InlineData("abc\r\nde=> ", "de=> ")]
        [InlineData("a\rb\nc", "c")]
        [InlineData("abc\n", "")]
        [InlineData("abc", "abc")]
        public void LastLineHintIsTheTextAfterTheLastLineEnd(string text, string expected)
        {
            // Both '\r' and '\n' end a line. Text ending in a line end gives "".
            Assert.Equal(expected, new TextProbe().LastLine(text));
        }

        /// <summary>
        /// Opens ScriptBase's protected text helpers to the tests.
        /// </summary>
        private sealed class TextProbe : ScriptBase
        {
            public string Ascii(string text, int length)
            {
                return ConvertByteToAsciiString(Encoding.ASCII.GetBytes(text), length);
            }

            public string LastLine(string text)
            {
                return KeepLastLineHint(text);
            }
        }
    }
}
