// Stand-in for the Tftp.Net library's transfers: one RFC 1350 octet transfer with 512-byte
// blocks, run from its own port on its own thread, with retransmission on timeout.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tftp.Net
{
    internal class TftpTransfer : ITftpTransfer
    {
        public const int ReadRequest = 1;
        public const int WriteRequest = 2;
        private const int Data = 3;
        private const int Ack = 4;
        private const int Error = 5;
        /// <summary>
        /// Every block is 512 bytes because this stub ignores a client's blksize option, while
        /// Tftp.Net negotiates the block size a client asks for.
        /// </summary>
        private const int BlockSize = 512;
        /// <summary>
        /// The timeout and retry count are fixed here, while Tftp.Net lets a request handler set
        /// RetryTimeout and RetryCount on each transfer.
        /// </summary>
        private const int TimeoutMs = 5000;
        private const int Retries = 5;

        private readonly bool _isRead;
        private readonly IPEndPoint _client;
        private readonly UdpClient _socket;
        private Stream _stream;
        private volatile bool _cancelled;

        public string Filename { get; }
        public event TftpProgressHandler OnProgress;
        public event TftpErrorHandler OnError;
        public event TftpEventHandler OnFinished;

        public TftpTransfer(string filename, bool isRead, IPEndPoint client, IPAddress localAddress)
        {
            Filename = filename;
            _isRead = isRead;
            _client = client;
            _socket = new UdpClient(new IPEndPoint(localAddress, 0));
        }

        public void Start(Stream data)
        {
            _stream = data;
            new Thread(Run) { IsBackground = true, Name = "TFTP transfer " + Filename }.Start();
        }

        public void Cancel(TftpErrorPacket reason)
        {
            _cancelled = true;
            SendError(reason);
            // Closing the socket also ends a Receive pending on the transfer thread.
            _socket.Close();
        }

        private void Run()
        {
            TftpTransferError error = null;
            ushort lastBlock = 0;
            try
            {
                try
                {
                    if (_isRead)
                    {
                        SendFile();
                    }
                    else
                    {
                        lastBlock = ReceiveFile();
                    }
                }
                finally
                {
                    _stream.Close();
                }
                // The last block of a write is acknowledged once the file is complete on disk.
                if (!_isRead)
                {
                    SendAck(lastBlock);
                }
            }
            catch (TftpException e)
            {
                error = e.Error;
            }
            catch (Exception e)
            {
                error = new TftpTransferError(e.Message);
                if (!_cancelled)
                {
                    SendError(new TftpErrorPacket(0, e.Message));
                }
            }

            if (!_cancelled)
            {
                if (error == null)
                {
                    OnFinished?.Invoke(this);
                    if (!_isRead)
                    {
                        Dally(lastBlock);
                    }
                }
                else
                {
                    OnError?.Invoke(this, error);
                }
            }
            _socket.Close();
        }

        private void SendFile()
        {
            long total = _stream.CanSeek ? _stream.Length : -1;
            long sent = 0;
            ushort block = 0;
            byte[] packet = new byte[4 + BlockSize];
            int count;
            do
            {
                count = 0;
                int read;
                while (count < BlockSize && (read = _stream.Read(packet, 4 + count, BlockSize - count)) > 0)
                {
                    count += read;
                }
                block++;
                ushort expected = block;
                byte[] data = Header(Data, block, 4 + count);
                Array.Copy(packet, 4, data, 4, count);
                // Duplicate ACKs of earlier blocks are ignored, so a delayed ACK never doubles
                // the traffic.
                Exchange(data, reply => Opcode(reply) == Ack && BlockOf(reply) == expected);
                sent += count;
                OnProgress?.Invoke(this, new TftpTransferProgress(sent, total));
            }
            while (count == BlockSize);
        }

        /// <summary>
        /// Stores blocks until the short last one, and returns its number without acknowledging it.
        /// </summary>
        private ushort ReceiveFile()
        {
            long received = 0;
            ushort block = 0;
            int count;
            do
            {
                ushort next = (ushort)(block + 1);
                byte[] ack = Header(Ack, block, 4);
                byte[] data = Exchange(ack, reply =>
                {
                    // A resent block means our ACK was lost: answer it at once.
                    if (Opcode(reply) == Data && BlockOf(reply) == block)
                    {
                        _socket.Send(ack, ack.Length, _client);
                    }
                    return Opcode(reply) == Data && BlockOf(reply) == next;
                });
                count = data.Length - 4;
                _stream.Write(data, 4, count);
                block = next;
                received += count;
                OnProgress?.Invoke(this, new TftpTransferProgress(received, -1));
            }
            while (count == BlockSize);
            return block;
        }

        /// <summary>
        /// The final ACK may be lost: for one more timeout, a resent last block is acknowledged
        /// again.
        /// </summary>
        private void Dally(ushort lastBlock)
        {
            try
            {
                while (_socket.Client.Poll(TimeoutMs * 1000, SelectMode.SelectRead))
                {
                    IPEndPoint from = null;
                    byte[] reply = _socket.Receive(ref from);
                    if (from.Equals(_client) && reply.Length >= 4 && Opcode(reply) == Data && BlockOf(reply) == lastBlock)
                    {
                        SendAck(lastBlock);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The transfer is already finished.
            }
        }

        private void SendAck(ushort block)
        {
            byte[] ack = Header(Ack, block, 4);
            _socket.Send(ack, ack.Length, _client);
        }

        /// <summary>
        /// Sends the packet and returns the client's first reply that accept takes, resending the
        /// packet after each timeout. An ERROR packet from the client ends the transfer.
        /// </summary>
        private byte[] Exchange(byte[] packet, Func<byte[], bool> accept)
        {
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                _socket.Send(packet, packet.Length, _client);
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
                int left;
                while ((left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0
                    && _socket.Client.Poll(left * 1000, SelectMode.SelectRead))
                {
                    IPEndPoint from = null;
                    byte[] reply = _socket.Receive(ref from);
                    // Packets from any other port are not part of this transfer.
                    if (!from.Equals(_client) || reply.Length < 4)
                    {
                        continue;
                    }
                    if (Opcode(reply) == Error)
                    {
                        string message = Encoding.ASCII.GetString(reply, 4, reply.Length - 4).TrimEnd('\0');
                        throw new TftpException("Client error " + BlockOf(reply) + ": " + message);
                    }
                    if (accept(reply))
                    {
                        return reply;
                    }
                }
            }
            throw new TftpException("Timeout: no answer from " + _client + " after " + Retries + " retries");
        }

        private void SendError(TftpErrorPacket reason)
        {
            byte[] message = Encoding.ASCII.GetBytes(reason.ErrorMessage);
            byte[] packet = Header(Error, reason.ErrorCode, 4 + message.Length + 1);
            message.CopyTo(packet, 4);
            try
            {
                _socket.Send(packet, packet.Length, _client);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The transfer is ending anyway.
            }
        }

        private static byte[] Header(int opcode, ushort number, int length)
        {
            byte[] packet = new byte[length];
            packet[1] = (byte)opcode;
            packet[2] = (byte)(number >> 8);
            packet[3] = (byte)number;
            return packet;
        }

        private static int Opcode(byte[] packet)
        {
            return (packet[0] << 8) | packet[1];
        }

        private static ushort BlockOf(byte[] packet)
        {
            return (ushort)((packet[2] << 8) | packet[3]);
        }

        private class TftpException : Exception
        {
            public TftpTransferError Error { get; }

            public TftpException(string message) : base(message)
            {
                Error = new TftpTransferError(message);
            }
        }
    }
}
