/*
 * Checks that an FTP login works: it asks the server at the given address for its working
 * directory using the stored username and password. It reports half progress before sending, then
 * raises completion if any reply comes back, or an error carrying the exception message if the
 * request throws.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;

namespace ZaltaTra.UploadStates
{
    public class CheckCredentials : UploadStateBase
    {
        string m_IPAddress;
        string m_Username;
        string m_Password;

        public CheckCredentials(string IPAddress, string Username, string Password)
        {
            m_IPAddress = IPAddress;
            m_Username = Username;
            m_Password = Password;
        }

        protected override void BackgroundTask(object sender, DoWorkEventArgs e)
        {
            FtpWebRequest req = (FtpWebRequest)WebRequest.Create(new Uri ( String.Format("ftp://{0}/", m_IPAddress)));

            req.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
            req.UseBinary = false;
            req.UsePassive = false;
            req.KeepAlive = true;
            req.Credentials = new NetworkCredential(m_Username, m_Password);
            // This is the same group name the upload request uses, so with KeepAlive set the
            // connection can be shared between them.
            req.ConnectionGroupName = "group";

            
            OnProgress(0.5f);

            try
            {
                // GetResponse throws when the login fails or the host cannot be reached, so
                // getting here means the credentials were accepted; the stream is disposed unread.
                using (WebResponse resp = req.GetResponse())
                {
                    using (resp.GetResponseStream())
                    {

                    }
                }

                OnComplete();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                OnError("Error checking credentials: " + ex.Message);
            }
        }

        public override string Name
        {
            get
            {
                return "Checking credentials...";
            }
        }
    }
}
