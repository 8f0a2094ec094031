/*
 * Deletes the temporary HEX and BIN files it was given, skipping either one when null, with a
 * short pause and a progress report before each step and before completing.
 */
using System.ComponentModel;
using System.Threading;
using System.IO;

namespace ZaltaTra.UploadStates
{
    public class CleanUpTempFiles : UploadStateBase
    {
        private string m_HexFile;
        private string m_BinFile;

        public CleanUpTempFiles(string HexFile, string BinFile)
        {
            m_HexFile = HexFile;
            m_BinFile = BinFile;
        }

        protected override void BackgroundTask(object sender, DoWorkEventArgs e)
        {
            // Each report is 0 and gives OnProgress a chance to turn a pending cancel into an
            // error.
            OnProgress(0.0f);
            Thread.Sleep(100);
            if (m_HexFile != null)
                File.Delete(m_HexFile);

            OnProgress(0.0f);
            Thread.Sleep(100);
            if (m_BinFile != null)
                File.Delete(m_BinFile);

            OnProgress(0.0f);
            Thread.Sleep(100);
            OnComplete();
        }

        public override string Name
        {
            get { return "Cleaning up temporary files..."; }
        }
    }
}
