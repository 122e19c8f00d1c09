// Stand-in for the Tftp.Net library's TftpServer: listens for RFC 1350 read and write requests
// and hands each one to the ReadRequested / WriteRequested handlers as a transfer.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    public class TftpServer
    {
        private readonly IPEndPoint _localEndPoint;
        private UdpClient _socket;

        public event TftpServerEventHandler ReadRequested;
        public event TftpServerEventHandler WriteRequested;

        public TftpServer() : this(IPAddress.Any, 69)
        {
        }

        public TftpServer(IPAddress localAddress, int port)
        {
            _localEndPoint = new IPEndPoint(localAddress, port);
        }

        /// <summary>
        /// Binds the port on the first call; later calls leave the running server as it is.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                if (_socket != null)
                {
                    return;
                }
                _socket = new UdpClient(_localEndPoint);
            }
            new Thread(Listen) { IsBackground = true, Name = "TFTP server" }.Start();
        }

        private void Listen()
        {
            while (true)
            {
                IPEndPoint client = null;
                byte[] packet;
                try
                {
                    packet = _socket.Receive(ref client);
                }
                catch (SocketException)
                {
                    continue;
                }

                // RRQ/WRQ: opcode, filename, 0, mode, 0, then options this server ignores.
                int opcode = packet.Length >= 2 ? (packet[0] << 8) | packet[1] : 0;
                if (opcode != TftpTransfer.ReadRequest && opcode != TftpTransfer.WriteRequest)
                {
                    continue;
                }
                string[] fields = Encoding.ASCII.GetString(packet, 2, packet.Length - 2).Split('\0');
                bool isRead = opcode == TftpTransfer.ReadRequest;
                TftpTransfer transfer = new TftpTransfer(fields[0], isRead, client, _localEndPoint.Address);
                try
                {
                    (isRead ? ReadRequested : WriteRequested)?.Invoke(transfer, client);
                }
                catch (Exception e)
                {
                    // A failing handler (e.g. the file cannot be opened) must not stop the server.
                    transfer.Cancel(new TftpErrorPacket(0, e.Message));
                }
            }
        }
    }
}
