// Stand-in for the Tftp.Net library: the transfer interface, delegates and packet types that
// TFTPServer uses.
using System.IO;
using System.Net;

namespace Tftp.Net
{
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);
    public delegate void TftpEventHandler(ITftpTransfer transfer);

    public interface ITftpTransfer
    {
        string Filename { get; }
        event TftpProgressHandler OnProgress;
        event TftpErrorHandler OnError;
        event TftpEventHandler OnFinished;

        /// <summary>
        /// Sends (read request) or fills (write request) the stream, and closes it at the end.
        /// </summary>
        void Start(Stream data);

        /// <summary>
        /// Sends the error packet to the client and ends the transfer.
        /// </summary>
        void Cancel(TftpErrorPacket reason);
    }

    /// <summary>
    /// An RFC 1350 ERROR packet (opcode 5).
    /// </summary>
    public class TftpErrorPacket
    {
        public static readonly TftpErrorPacket FileNotFound = new TftpErrorPacket(1, "File not found");
        public static readonly TftpErrorPacket AccessViolation = new TftpErrorPacket(2, "Access violation");
        public static readonly TftpErrorPacket FileAlreadyExists = new TftpErrorPacket(6, "File already exists");

        public ushort ErrorCode { get; }
        public string ErrorMessage { get; }

        public TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }

    public class TftpTransferProgress
    {
        public long TransferredBytes { get; }

        /// <summary>
        /// -1 when the size is not known (write requests).
        /// </summary>
        public long TotalBytes { get; }

        public TftpTransferProgress(long transferredBytes, long totalBytes)
        {
            TransferredBytes = transferredBytes;
            TotalBytes = totalBytes;
        }

        public override string ToString()
        {
            return TotalBytes < 0 ? TransferredBytes + " bytes" : TransferredBytes + "/" + TotalBytes + " bytes";
        }
    }

    public class TftpTransferError
    {
        private readonly string _message;

        public TftpTransferError(string message)
        {
            _message = message;
        }

        public override string ToString()
        {
            return _message;
        }
    }
}
