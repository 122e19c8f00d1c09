/*
 * Runs the project's TFTPServer on a loopback port and plays the board with raw UDP packets,
 * checking reads, writes and refusals byte by byte. Each test gets a temp folder whose "root"
 * subfolder is the server's RootDir, so the parent serves as a place outside the root. Helpers
 * build request packets and read big-endian 16-bit fields. Receive drives a whole read transfer,
 * ACKing each DATA block until one is shorter than 512 bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MELSAVEL.CSU3.FCT.Controller.TFTP;
using Xunit;

namespace DCMainBoard.Tests
{
    /// <summary>
    /// A UdpClient plays the board against the project's TFTPServer on a free loopback port.
    /// </summary>
    public class TFTPServerTests : IDisposable
    {
        private readonly string _tempDir;
        private readonly string _rootDir;
        private readonly IPEndPoint _server;
        private readonly UdpClient _board;

        public TFTPServerTests()
        {
            _tempDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            _rootDir = Path.Combine(_tempDir, "root");
            Directory.CreateDirectory(_rootDir);

            int port;
            // Binding port 0 lets the OS choose a free port; the probe is closed so that the
            // server can bind that same port.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            TFTPServer server = new TFTPServer(IPAddress.Loopback, port) { RootDir = _rootDir };
            // If Start returns false, the constructor fails and so does every test.
            Assert.True(server.Start());
            _server = new IPEndPoint(IPAddress.Loopback, port);

            _board = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // A 5 s receive timeout makes a silent server fail the test with a socket exception
            // rather than hang it.
            _board.Client.ReceiveTimeout = 5000;
        }

        public void Dispose()
        {
            _board.Close();
            Directory.Delete(_tempDir, true);
        }

        [Fact]
        public void ReadRequest_SendsTheFileInBlocksToEachBoardAsking()
        {
            // 1300 bytes make DATA blocks of 512, 512 and 276, so the transfer ends on the short
            // third block.
            byte[] content = Enumerable.Range(0, 1300).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(_rootDir, "MLO"), content);

            // The second board asks while the first transfer still holds the file open.
            using (UdpClient second = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                second.Client.ReceiveTimeout = 5000;
                // Both read requests go out before either transfer is drained, so the server must
                // serve two clients at once.
                Send(_board, _server, Request(1, "MLO"));
                Send(second, _server, Request(1, "MLO"));

                Assert.Equal(content, Receive(_board));
                Assert.Equal(content, Receive(second));
            }
        }

        [Fact]
        public void WriteRequest_StoresANewFile()
        {
            byte[] content = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();

            // The write request goes to the listening port, while the ACKs come from the endpoint
            // stored in transfer, which then receives the DATA packets.
            Send(_server, Request(2, "upload.bin"));
            IPEndPoint transfer = null;
            for (int block = 1; block <= 2; block++)
            {
                byte[] ack = _board.Receive(ref transfer);
                // ACK n-1 invites DATA n: ACK 0 answers the request, then DATA 1 carries 512 bytes
                // and DATA 2 the remaining 88 of the 600.
                Assert.Equal(new[] { 4, block - 1 }, new[] { Number(ack, 0), Number(ack, 2) });
                byte[] chunk = content.Skip((block - 1) * 512).Take(512).ToArray();
                Send(transfer, new byte[] { 0, 3, 0, (byte)block }.Concat(chunk).ToArray());
            }
            byte[] lastAck = _board.Receive(ref transfer);
            // DATA 2 is shorter than 512, so ACK 2 closes the transfer and the file must be
            // complete on disk.
            Assert.Equal(new[] { 4, 2 }, new[] { Number(lastAck, 0), Number(lastAck, 2) });

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(_rootDir, "upload.bin")));
        }

        [Theory]
        [InlineData(1, "../outside.bin", 2)]    // access violation
        [InlineData(1, "missing.bin", 1)]       // file not found
        [InlineData(2, "existing.bin", 6)]      // file already exists
        public void Request_IsRefusedWithTheTftpErrorCode(int opcode, string fileName, int errorCode)
        {
            // outside.bin sits in the parent of root, where "../outside.bin" would lead;
            // existing.bin must still read "existing" afterwards.
            File.WriteAllText(Path.Combine(_tempDir, "outside.bin"), "outside");
            File.WriteAllText(Path.Combine(_rootDir, "existing.bin"), "existing");

            Send(_server, Request(opcode, fileName));
            IPEndPoint transfer = null;
            byte[] error = _board.Receive(ref transfer);

            // Opcode 5 is ERROR, and the second field is the TFTP error code given by the row.
            Assert.Equal(new[] { 5, errorCode }, new[] { Number(error, 0), Number(error, 2) });
            Assert.Equal("existing", File.ReadAllText(Path.Combine(_rootDir, "existing.bin")));
        }

        private static byte[] Request(int opcode, string fileName)
        {
            // Opcode 1 reads and 2 writes, followed by the file name, a NUL, the mode "octet" and
            // a final NUL.
            return new byte[] { 0, (byte)opcode }.Concat(Encoding.ASCII.GetBytes(fileName + "\0octet\0")).ToArray();
        }

        private static int Number(byte[] packet, int offset)
        {
            // Big-endian 16-bit field; for example, bytes 00 04 give 4.
            return (packet[offset] << 8) | packet[offset + 1];
        }

        private void Send(IPEndPoint to, byte[] packet)
        {
            Send(_board, to, packet);
        }

        private static void Send(UdpClient board, IPEndPoint to, byte[] packet)
        {
            board.Send(packet, packet.Length, to);
        }

        private static byte[] Receive(UdpClient board)
        {
            MemoryStream received = new MemoryStream();
            int length;
            do
            {
                IPEndPoint transfer = null;
                byte[] data = board.Receive(ref transfer);
                // Each packet must be DATA (opcode 3); its block number bytes are echoed back
                // unchanged in the ACK.
                Assert.Equal(3, Number(data, 0));
                received.Write(data, 4, data.Length - 4);
                length = data.Length - 4;
                Send(board, transfer, new byte[] { 0, 4, data[2], data[3] });
            }
            while (length == 512);
            return received.ToArray();
        }
    }
}
