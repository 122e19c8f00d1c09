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

                // ID 0x18FF50E5, extended data frame, 3 data bytes
                var frame = new byte[] { 0xE5, 0x50, 0xFF, 0x18, 1, 0, 3, 0x11, 0x22, 0x33 };
                board.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 25001));
                System.Threading.Thread.Sleep(100);
                Assert.Equal(ScriptResult.NextStep, step.StepOver());
                var remote = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal(frame, board.Receive(ref remote));

                step.PushReceivedData(Encoding.ASCII.GetBytes(verdict + "\n"));
                Assert.Equal(expected, step.StepOver());
            }
        }
    }
}
