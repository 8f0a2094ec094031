/*
 * Waits for a unit to answer ping. GarrezoPing wraps Ping and maps any exception to
 * IPStatus.Unknown; WaitForPings tries up to 30 times, completing on the first Success and pausing
 * one second only after Unknown, while other statuses retry at once. Failing every try, or a
 * cancel request, ends in the error "Unable to ping unit."
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading;

namespace ZaltaTra.UploadStates
{
    public class GarrezoPing : IPing
    {
        public IPStatus Send(string hostNameOrAddress)
        {
            Ping ping = new Ping();
            // Sending can throw, e.g. when the host cannot be resolved
            try
            {
                PingReply reply = ping.Send(hostNameOrAddress);
                return reply.Status;
            }
            catch (Exception)
            {
                return IPStatus.Unknown;
            }
            finally
            {
                ping.Dispose();
            }
        }
    }

    public class WaitForPings : UploadStateBase
    {
        private const int MaxNumberOfPings = 30;
        private string m_IPAddress;
        private IPing m_Pinger;

        public WaitForPings(string IPAddress, IPing Pinger)
        {
            m_IPAddress = IPAddress;
            m_Pinger = Pinger;
        }

        protected override void BackgroundTask(object sender, DoWorkEventArgs e)
        {
            SendPings();
        }

        private void SendPings()
        {
            for (int i = 0; i < MaxNumberOfPings; i++)
            {
                IPStatus status = m_Pinger.Send(m_IPAddress);
                // Example: progress runs from 0 on the first try to 29/30, about 0.97, on the
                // last, and is reported before the reply is judged.
                OnProgress((float)i / MaxNumberOfPings);
                switch (status)
                {
                    case IPStatus.Success:
                        OnComplete();
                        return;
                    // The pause spaces out tries whose Send ended in an exception.
                    case IPStatus.Unknown:
                        Thread.Sleep(1000);
                        break;
                }
                if (m_Worker.CancellationPending)
                    break;
            }
            OnError("Unable to ping unit.");
        }
        public override string Name
        {
            get { return "Waiting for pings..."; }
        }
    }
}
