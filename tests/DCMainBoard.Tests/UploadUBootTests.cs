using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MELSAVEL.CSU3.FCT.Controller.Script;
using Xunit;

namespace DCMainBoard.Tests
{
    /// <summary>
    /// Plays the board's side of the UART boot in-process: 'C' to ask, then an ACK for every packet
    /// the step sends.
    /// </summary>
    public class UploadUBootTests : IDisposable
    {
        const byte STX = 0x02, ACK = 0x06;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // Three 1K blocks, the last one short.
        private readonly byte[] _file = new byte[2500];

        public UploadUBootTests()
        {
            Directory.CreateDirectory(_dir);
            new Random(7).NextBytes(_file);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void SplGoesOutByXModem1K()
        {
            File.WriteAllBytes(Path.Combine(_dir, "u-boot-spl.bin"), _file);
            var step = new UploadUBootSpl { TargetDir = _dir };
            var packets = Answer(step);

            Assert.Equal(ScriptResult.Finished, Play(step, packets));
            Assert.Equal(_file, Payload(packets, _file.Length));
        }

        [Fact]
        public void ImageGoesOutByYModem()
        {
            File.WriteAllBytes(Path.Combine(_dir, "u-boot.img"), _file);
            var step = new UploadUBootImage { TargetDir = _dir };
            var packets = Answer(step);

            Assert.Equal(ScriptResult.Finished, Play(step, packets));
            // Block 0 holds the name and the size as text, each ended by NUL.
            int length = int.Parse(Encoding.ASCII.GetString(packets[0], 3, 128).Split('\0')[1]);
            Assert.Equal(_file, Payload(packets, length));
        }

        [Fact]
        public void MissingFileTerminates()
        {
            IScript step = new UploadUBootSpl { TargetDir = _dir };
            string message = null;
            step.PostMessage += (s, text, hasNewLine) => message = text;

            Assert.Equal(ScriptResult.Terminated, step.StepOver());
            Assert.Equal("u-boot-spl.bin not found", message);
        }

        [Fact]
        public async Task UploadRefusedWhileTheLastTransferRunsTerminates()
        {
            File.WriteAllBytes(Path.Combine(_dir, "u-boot.img"), _file);
            IScript step = new UploadUBootImage { TargetDir = _dir };
            await Task.Run(() =>
            {
                // The first transfer waits for 'C' when the step is started again.
                Assert.Equal(ScriptResult.NextStep, step.StepOver());
                step.Initialize();
                Assert.Equal(ScriptResult.Terminated, step.StepOver());
                step.Stop();
            });
        }

        /// <summary>
        /// ACKs each packet from within TransmitData: the handlers wait for the answer before they
        /// hand a packet out.
        /// </summary>
        private static List<byte[]> Answer(IScript step)
        {
            var packets = new List<byte[]>();
            step.TransmitData += (s, packet) =>
            {
                packets.Add((byte[])packet.Clone());
                step.PushReceivedData(new[] { ACK });
            };
            return packets;
        }

        /// <summary>
        /// Calls StepOver every 20 ms and sends 'C' every 300 ms until the first packet comes. It
        /// runs on the pool, so the handler's worker does not report to xunit's context.
        /// </summary>
        private static ScriptResult Play(IScript step, List<byte[]> packets)
        {
            return Task.Run(() =>
            {
                var clock = Stopwatch.StartNew();
                long lastRequest = -1000;
                while (true)
                {
                    var result = step.StepOver();
                    if (result != ScriptResult.NextStep || clock.ElapsedMilliseconds > 10000)
                    {
                        return result;
                    }
                    Thread.Sleep(20);
                    if (packets.Count == 0 && clock.ElapsedMilliseconds - lastRequest >= 300)
                    {
                        lastRequest = clock.ElapsedMilliseconds;
                        step.PushReceivedData(new[] { (byte)'C' });
                    }
                }
            }).Result;
        }

        /// <summary>
        /// The data of the 1K blocks, without the CTRL-Z padding after length bytes.
        /// </summary>
        private static byte[] Payload(List<byte[]> packets, int length)
        {
            return packets.Where(p => p[0] == STX).SelectMany(p => p.Skip(3).Take(1024)).Take(length).ToArray();
        }
    }
}
