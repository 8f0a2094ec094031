/*
 * Sends a file through an already created TFTP transfer and turns the transfer's progress, finish
 * and error callbacks into this state's events. The handlers are attached and the transfer started
 * from the background task, with a one-second retry timeout and ten retries.
 */
using System;
using Tftp.Net;
using System.ComponentModel;
using System.IO;

namespace ZaltaTra.UploadStates
{
    public class UploadTftp : UploadStateBase
    {
        private string m_Filename;
        public ITftpTransfer m_Transfer;
        private long m_TotalSize;

        public UploadTftp(ITftpTransfer Transfer, string Filename)
        {
            m_Transfer = Transfer;
            m_Filename = Filename;
        }

        protected override void BackgroundTask(object sender, DoWorkEventArgs e)
        {
            m_Transfer.OnError += transfer_OnError;
            m_Transfer.OnFinished += transfer_OnFinished;
            m_Transfer.OnProgress += transfer_OnProgress;
            m_Transfer.RetryTimeout = new TimeSpan(0, 0, 1);
            m_Transfer.RetryCount = 10;

            Stream stream = File.OpenRead(m_Filename);
            m_TotalSize = new FileInfo(m_Filename).Length;

            OnProgress(0.0f);
            // Completion and failure are reported through the transfer's callbacks, not from this
            // method.
            m_Transfer.Start(stream);
        }

        /// <summary>
        /// Aborts the transfer, then detaches the handlers so that later callbacks no longer reach
        /// this state.
        /// </summary>
        public override void Cancel()
        {
            m_Transfer.Cancel(TftpErrorPacket.IllegalOperation);
            m_Transfer.OnError -= transfer_OnError;
            m_Transfer.OnFinished -= transfer_OnFinished;
            m_Transfer.OnProgress -= transfer_OnProgress;
            OnError("Cancelled.");
        }

        void transfer_OnProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            // Example: 2048 of 8192 bytes sent reports 0.25, measured against the size read in
            // BackgroundTask.
            OnProgress((float)progress.TransferredBytes / m_TotalSize);
        }

        void transfer_OnFinished(ITftpTransfer transfer)
        {
            OnComplete();
        }

        void transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            OnError("Upload Failed: " + error.ToString());
            m_Transfer.Cancel(TftpErrorPacket.IllegalOperation);
        }

        public override string Name
        {
            get { return "Uploading application..."; }
        }
    }
}
