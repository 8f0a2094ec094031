/*
 * Uploads a local file in binary mode to the FTP server at the given address, where it is stored
 * as WebPages.bin, logging in with the stored credentials. BackgroundTask builds the request, puts
 * it into an FtpState together with the file name and this state, and starts an asynchronous
 * request-stream call. EndGetStreamCallback copies the file in 2048-byte chunks while reporting
 * progress, then starts the asynchronous response call that EndGetResponseCallback handles. Both
 * callbacks share the FtpState and end by setting its OperationComplete event, recording any
 * exception first. BackgroundTask waits on that event before choosing between completion and
 * error.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace ZaltaTra.UploadStates
{
    public class UploadWebPage : UploadStateBase
    {
        string m_IPAddress;
        string m_Username;
        string m_Password;
        string m_Filename;

        public UploadWebPage(string IPAddress, string Username, string Password, string Filename)
        {
            m_IPAddress = IPAddress;
            m_Username = Username;
            m_Password = Password;
            m_Filename = Filename;
        }

        protected override void BackgroundTask(object sender, DoWorkEventArgs e)
        {
            FtpState state = new FtpState();
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(new Uri(String.Format("ftp://{0}/WebPages.bin", m_IPAddress)));
            req.Method = WebRequestMethods.Ftp.UploadFile;
            req.UseBinary = true;
            req.UsePassive = false;
            req.KeepAlive = true;
            req.Credentials = new NetworkCredential(m_Username, m_Password);
            req.ConnectionGroupName = "group";

            state.Request = req;
            state.FileName = m_Filename;
            state.UploadState = this;
            // The worker thread blocks on OperationComplete until one of the async callbacks sets
            // it, on success or failure.
            try
            {
                req.BeginGetRequestStream(new AsyncCallback(EndGetStreamCallback), state);
                state.OperationComplete.WaitOne();
                // An exception recorded by either callback means failure; otherwise the server's
                // response was received.
                if (state.OperationException != null)
                {
                    OnError("Error uploading web pages.");
                }
                else
                {
                    OnComplete();
                }
            }
            catch (Exception)
            {
                // Catches exceptions thrown synchronously while the request is being started; in
                // that case no callback runs to set the event, so the wait is skipped.
                OnError("Error uploading web pages.");
            }
        }

        /// <summary>
        /// Runs when the request stream is ready, possibly on another thread, so it reaches the
        /// request, file and owning state only through the FtpState passed as AsyncState.
        /// </summary>
        private static void EndGetStreamCallback(IAsyncResult ar)
        {
            FtpState state = (FtpState)ar.AsyncState;

            Stream requestStream = null;
            FileStream fs = null;
            try
            {
                requestStream = state.Request.EndGetRequestStream(ar);

                const int buffLength = 2048;
                byte[] buff = new byte[buffLength];
                int contentLen;
                int bytesSent = 0;

                long length = new FileInfo(state.FileName).Length;
                fs = File.OpenRead(state.FileName);

                do
                {
                    // Read returns 0 at end of file; that final pass writes nothing and ends the
                    // loop.
                    contentLen = fs.Read(buff, 0, buffLength);
                    requestStream.Write(buff, 0, contentLen);
                    // Progress is reported before the chunk is counted. For a 4096-byte file the
                    // reports are 0, then 0.5, then 1.0 after the final zero-byte read.
                    state.UploadState.OnProgress((float)bytesSent / length);
                    bytesSent += contentLen;
                }
                while (contentLen != 0);

                // Closing the request stream ends the upload data, so the response is requested
                // only after that.
                fs.Close();
                requestStream.Close();

                state.Request.BeginGetResponse(new AsyncCallback(EndGetResponseCallback), state);
            }
            catch (Exception e)
            {
                // On failure the error is raised here and OperationException is set, so
                // BackgroundTask also raises OnError. The local file is closed here too.
                if (fs != null)
                    fs.Close();
                state.UploadState.OnError(e.Message);
                state.OperationException = e;
                state.OperationComplete.Set();
            }
        }

        private static void EndGetResponseCallback(IAsyncResult ar)
        {
            FtpState state = (FtpState)ar.AsyncState;
            FtpWebResponse response = null;
            try
            {
                response = (FtpWebResponse)state.Request.EndGetResponse(ar);
                response.Close();
                // The status is stored before the event is set, so the waiting thread finds it
                // already filled in and OperationException still null.
                state.StatusDescription = response.StatusDescription;
                state.OperationComplete.Set();
            }
            catch (Exception e)
            {
                // A failed response is reported here with a fixed message and also recorded, so
                // BackgroundTask raises its own error as well.
                state.UploadState.OnError("Error getting FTP response.");
                state.OperationException = e;
                state.OperationComplete.Set();
            }
        }

        public override string Name
        {
            get
            {
                return "Uploading web pages...";
            }
        }

        /// <summary>
        /// Carries the request, the source file, the owning state and the outcome between
        /// BackgroundTask and the two callbacks.
        /// </summary>
        public class FtpState
        {
            /// <summary>
            /// Starts unsignaled; either callback sets it when the operation ends, which releases
            /// the WaitOne in BackgroundTask.
            /// </summary>
            private ManualResetEvent operationComplete = new ManualResetEvent(false);
            private FtpWebRequest request;
            private string fileName;
            private Exception operationException = null;
            private string statusDescription;
            private UploadWebPage uploadState;

            public FtpState()
            {

            }

            public ManualResetEvent OperationComplete
            {
                get { return operationComplete; }
            }

            public FtpWebRequest Request
            {
                get { return request; }
                set { request = value; }
            }
            public string FileName
            {
                get { return fileName; }
                set { fileName = value; }
            }
            public Exception OperationException
            {
                get { return operationException; }
                set { operationException = value; }
            }
            public string StatusDescription
            {
                get { return statusDescription; }
                set { statusDescription = value; }
            }
            public UploadWebPage UploadState
            {
                get { return uploadState; }
                set { uploadState = value; }
            }
        }
    }
}
