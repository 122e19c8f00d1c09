using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MELSAVEL.CSU3.FCT.Controller.Script;
using Xunit;

namespace DCMainBoard.Tests
{
    public class CanBusTests
    {
        /// <summary>
        /// The test plays the board: its CAN side sits where the adapter stand-in sends
        /// (127.0.0.1:25002) and its frame goes to the adapter (127.0.0.1:25001).
        /// </summary>
        [Theory]
        [InlineData("PASS", ScriptResult.Finished)]
        [InlineData("FAIL", ScriptResult.Terminated)]
        public void BoardFrameIsEchoedAndVerdictEndsStep(string verdict, ScriptResult expected)
        {
            IScript step = new CCSCanBusTest();
            var sent = new List<string>();
            step.TransmitData += (script, data) => sent.Add(Encoding.ASCII.GetString(data));
            step.Initialize();

            using (var board = new UdpClient(new IPEndPoint(IPAddress.Loopback, 25002)))
            {
                board.Client.ReceiveTimeout = 3000;
                Assert.Equal(ScriptResult.NextStep, step.StepOver());   // adapter found and opened
                Assert.Equal(ScriptResult.NextStep, step.StepOver());
                Assert.Equal("cd /root\n", sent[0]);
                step.PushReceivedData(Encoding.ASCII.GetBytes("root@am335x:~# "));
                Assert.Equal(ScriptResult.NextStep, step.StepOver());
                Assert.Equal("./PCBATester -b\n", sent[1]);

                // A standard frame, which is not answered, then two extended data frames
                // (ID 0x18FF50E5, 3 data bytes), which are each answered.
                var frames = new[]
                {
                    new byte[] { 0x23, 0x01, 0, 0, 0, 0, 1, 0x44 },
                    new byte[] { 0xE5, 0x50, 0xFF, 0x18, 1, 0, 3, 0x11, 0x22, 0x33 },
                    new byte[] { 0xE5, 0x50, 0xFF, 0x18, 1, 0, 3, 0x55, 0x66, 0x77 },
                };
                foreach (var frame in frames) board.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 25001));
                System.Threading.Thread.Sleep(100);
                var remote = new IPEndPoint(IPAddress.Any, 0);
                for (var i = 1; i < frames.Length; i++)
                {
                    Assert.Equal(ScriptResult.NextStep, step.StepOver());
                    Assert.Equal(frames[i], board.Receive(ref remote));
                }

                step.PushReceivedData(Encoding.ASCII.GetBytes(verdict + "\n"));
                Assert.Equal(expected, step.StepOver());
            }
        }
    }
}
