/*
 * Serves and receives files over TFTP by wrapping a Tftp.Net TftpServer. Both constructors attach
 * the read and write request handlers, and Start launches the listener only once RootDir is set.
 * Each request is resolved against RootDir and refused with an access violation if the resolved
 * path leaves that directory. Accepted requests get a file stream plus the progress, error and
 * finished handlers. Every accept, cancel and transfer event goes through OutputTransferStatus
 * into the StateChanged event.
 */
using System;
using System.IO;
using System.Net;
using Tftp.Net;

namespace MELSAVEL.CSU3.FCT.Controller.TFTP
{
    public class TFTPServer
    {
        #region Delegates

        /// <summary>
        /// 狀態轉換、封包傳送後進行資料記錄
        /// </summary>
        /// <param name="state"></param>
        /// <param name="fileName"></param>
        /// <param name="message"></param>
        public delegate void StateChangedEventHandler(TFTPState state, string fileName, string message);
        #endregion

        #region Events

        public event StateChangedEventHandler StateChanged;
        #endregion

        #region Fields
        private TftpServer _server; // 「Tftp.Net資料夾」程式庫的實例
        #endregion

        #region Properties
        /// <summary>
        /// 要傳送的檔案位置
        /// </summary>
        public string RootDir { get; set; }
        #endregion

        public TFTPServer()
        {
            _server = new TftpServer();
            _server.ReadRequested += Server_ReadRequested;
            _server.WriteRequested += Server_WriteRequested;
        }

        /// <summary>
        /// 以指定的本機位址與埠號建立server
        /// </summary>
        /// <param name="localAddress"></param>
        /// <param name="port"></param>
        public TFTPServer(IPAddress localAddress, int port)
        {
            _server = new TftpServer(localAddress,port);
            _server.ReadRequested += Server_ReadRequested;
            _server.WriteRequested += Server_WriteRequested;
        }

        /// <summary>
        /// 啟動server
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // A null or empty RootDir leaves the listener unstarted and returns false. RootDir is
            // read again on every request, so changing it later affects new transfers.
            if (string.IsNullOrEmpty(RootDir) == true)
            {
                return false;
            }
            else
            {
                _server.Start();
                return true;
            }
        }

        /// <summary>
        /// 處理用戶端的寫入請求
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="client"></param>
        private void Server_WriteRequested(ITftpTransfer transfer, EndPoint client)
        {
            // GetFullPath resolves '..' segments before the containment check. For example, with
            // RootDir C:\fw and file name ..\x.bin the path becomes C:\x.bin and is refused. An
            // absolute file name replaces RootDir in Path.Combine and is caught the same way.
            string path = Path.GetFullPath(Path.Combine(RootDir, transfer.Filename));
            if (!IsInsideRootDir(path))
            {
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
            }
            else if (File.Exists(path))
            {
                // An existing file is never overwritten: the write is refused with
                // FileAlreadyExists, and CreateNew opens only a new file.
                this.CancelTransfer(transfer, TftpErrorPacket.FileAlreadyExists);
            }
            else
            {
                OutputTransferStatus(TFTPState.Receiving, transfer, "Accepting write request from " + client);
                StartTransfer(transfer, new FileStream(path, FileMode.CreateNew));
            }
        }

        /// <summary>
        /// 處理用戶端的讀取請求
        /// </summary>
        /// <param name="transfer"></param>
        /// <param name="client"></param>
        private void Server_ReadRequested(ITftpTransfer transfer, EndPoint client)
        {
            string path = Path.Combine(RootDir, transfer.Filename);
            // FileInfo.FullName normalizes the combined path the same way GetFullPath does in the
            // write handler, so '..' and absolute names are checked alike.
            FileInfo file = new FileInfo(path);
            if (!IsInsideRootDir(file.FullName))
            {
                CancelTransfer(transfer, TftpErrorPacket.AccessViolation);
            }
            else if (!file.Exists)
            {
                CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
            }
            else
            {
                OutputTransferStatus(TFTPState.Init, transfer, "Accepting request from " + client);
                // The stream is handed to the transfer, which keeps it open after this handler
                // returns. It is opened for reading only, so other boards can read the file at the
                // same time.
                StartTransfer(transfer, new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read));
            }
        }

        /// <summary>
        /// 判斷完整路徑是否位於RootDir之內
        /// </summary>
        /// <param name="fullPath"></param>
        /// <returns></returns>
        private bool IsInsideRootDir(string fullPath)
        {
            // A separator is appended so that a sibling such as C:\fw2\a.bin does not pass for
            // root C:\fw. The comparison ignores case.
            string root = Path.GetFullPath(RootDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void StartTransfer(ITftpTransfer transfer, Stream stream)
        {
            // Handlers are attached before Start, so events raised as soon as the transfer begins
            // are reported.
            transfer.OnProgress += new TftpProgressHandler(transfer_OnProgress);
            transfer.OnError += new TftpErrorHandler(transfer_OnError);
            transfer.OnFinished += new TftpEventHandler(transfer_OnFinished);

            transfer.Start(stream);
        }

        private void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            OutputTransferStatus(TFTPState.Error, transfer, "Error: " + error);
        }

        private void transfer_OnFinished(ITftpTransfer transfer)
        {
            OutputTransferStatus(TFTPState.Finished, transfer, "Finished");
        }

        private void transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            OutputTransferStatus(TFTPState.Transmitting, transfer, "Progress " + progress);
        }

        private void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
        {
            // The reason's message is reported first, then the transfer is cancelled with that
            // error packet.
            OutputTransferStatus(TFTPState.Cancelling, transfer, "Cancelling transfer: " + reason.ErrorMessage);
            transfer.Cancel(reason);
        }

        private void OutputTransferStatus(TFTPState state, ITftpTransfer transfer, string message)
        {
            // Every status report, including cancels and errors, passes here and carries the
            // requested file name rather than the resolved path.
            StateChanged?.Invoke(state, transfer.Filename, message);
        }
    }
}
