/*
 * Base for each upload step: the constructor wires BackgroundTask to a BackgroundWorker, and Run
 * starts it on a worker thread. Subclasses report through OnProgress, OnComplete and OnError,
 * which raise the public events on whatever thread calls them. Cancel only requests cancellation;
 * the request takes effect at the next OnProgress or OnComplete, which then raise Error with
 * "Cancelled" instead.
 */
using System;
using System.ComponentModel;

namespace ZaltaTra
{
    public abstract class UploadStateBase
    {
        protected BackgroundWorker m_Worker;

        public UploadStateBase()
        {
            m_Worker = new BackgroundWorker();
            m_Worker.WorkerSupportsCancellation = true;
            m_Worker.WorkerReportsProgress = true;
            m_Worker.DoWork += BackgroundTask;
        }

        public virtual void Cancel()
        {
            m_Worker.CancelAsync();
        }

        protected abstract void BackgroundTask(object sender, DoWorkEventArgs e);

        public void Run()
        {
            m_Worker.RunWorkerAsync();
        }

        public event EventHandler<PrimitiveEventArgs<float>> Progress;
        public event EventHandler Complete;
        public event EventHandler<PrimitiveEventArgs<string>> Error;

        public abstract String Name { get; }

        protected void OnProgress(float progress)
        {
            if (m_Worker.CancellationPending)
            {
                // Calls the virtual Cancel, so a subclass override such as UploadTftp's runs here
                // too.
                Cancel();
                OnError("Cancelled");
                return;
            }
            if (Progress != null)
            {
                Progress(this, new PrimitiveEventArgs<float>(progress));
            }
        }

        protected void OnComplete()
        {
            if (m_Worker.CancellationPending)
            {
                OnError("Cancelled");
                return;
            }
            if (Complete != null)
            {
                // Complete passes null as its event arguments.
                Complete(this, null);
            }
        }

        protected void OnError(string message)
        {
            if (Error != null)
            {
                Error(this, new PrimitiveEventArgs<string>(message));
            }
        }
    }
}
