/*
 * Waits ten one-second steps, reporting progress 0, 0.1 and so on up to 0.9 after each step, then
 * completes.
 */
using System.ComponentModel;
using System.Threading;

namespace ZaltaTra.UploadStates
{
    public class WaitForReboot : UploadStateBase
    {
        const int TimeForRebootSeconds = 10;

        protected override void BackgroundTask(object sender, DoWorkEventArgs e)
        {
            for (int i = 0; i < TimeForRebootSeconds; i++)
            {
                Thread.Sleep(1000);
                OnProgress((float)i / TimeForRebootSeconds);

                // A cancel request is noticed only after the current second; returning here raises
                // neither completion nor error.
                if (m_Worker.CancellationPending)
                {
                    return;
                }
            }
            OnComplete();
        }

        public override string Name
        {
            get
            {
                return "Waiting for reboot...";
            }
        }
    }
}
