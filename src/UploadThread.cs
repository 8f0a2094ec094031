/*
 * Runs a list of upload states one after another and turns their events into its own. Start
 * subscribes to the current state's events and runs it. When that state completes, its handlers
 * are removed, the index moves on, and the next state is started, or Complete is raised after the
 * last one. An error shows its message in a message box and raises Error without advancing.
 * Progress from the current state is rescaled so that the whole list spans 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaTra.UploadStates;

namespace ZaltaTra
{
    public class UploadThread
    {
        List<UploadStateBase> m_States;
        /// <summary>
        /// Index of the running state; it equals the list count once every state has completed.
        /// </summary>
        int m_CurrentStateIndex;

        public UploadThread(List<UploadStateBase> List)
        {
            m_States = List;
            m_CurrentStateIndex = 0;
        }

        public void Start()
        {
            AttachEventHandlers();
            m_States[m_CurrentStateIndex].Run();
        }

        private void AttachEventHandlers()
        {
            m_States[m_CurrentStateIndex].Complete += new EventHandler(UploadThread_Complete);
            m_States[m_CurrentStateIndex].Progress += new EventHandler<PrimitiveEventArgs<float>>(UploadThread_Progress);
            m_States[m_CurrentStateIndex].Error += new EventHandler<PrimitiveEventArgs<string>>(UploadThread_Error);
                
        }

        private void DetachEventHandlers()
        {
            // New delegate instances still remove the earlier handlers, because delegates with the
            // same target and method compare equal.
            m_States[m_CurrentStateIndex].Complete -= new EventHandler(UploadThread_Complete);
            m_States[m_CurrentStateIndex].Progress -= new EventHandler<PrimitiveEventArgs<float>>(UploadThread_Progress);
            m_States[m_CurrentStateIndex].Error -= new EventHandler<PrimitiveEventArgs<string>>(UploadThread_Error);
        }

        private void UploadThread_Error(object sender, PrimitiveEventArgs<string> e)
        {
            System.Windows.Forms.MessageBox.Show(e.Data);
            OnError();
        }

        private void UploadThread_Progress(object sender, PrimitiveEventArgs<float> e)
        {
            OnProgress(e.Data);
        }

        private void UploadThread_Complete(object sender, EventArgs e)
        {
            // Handlers must be removed before the index moves, since DetachEventHandlers works on
            // the state at the current index.
            DetachEventHandlers();

            m_CurrentStateIndex++;
            if (m_CurrentStateIndex >= m_States.Count)
            {
                OnComplete();
                return;
            }

            Start();
        }

        public class ProgressEventArgs : EventArgs
        {
            public float StateProgress { get; set; }
            public float OverallProgress { get; set; }

            public string StateName { get; set; }

            public ProgressEventArgs(string stateName, float stateProgress, float overallProgress)
            {
                StateProgress = stateProgress;
                OverallProgress = overallProgress;
                StateName = stateName;
            }
        }

        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler Complete;
        public event EventHandler Error;

        protected void OnComplete()
        {
            if (Complete != null)
                Complete(this, null);
        }

        protected void OnError()
        {
            if (Error != null)
                Error(this, null);
        }

       

        protected void OnProgress(float stateProgress)
        {
            // With 4 states, the third one (index 2) at half progress gives 2/4 + 0.5/4 = 0.625
            // overall.
            float overallProgress = (float)m_CurrentStateIndex / m_States.Count;
            overallProgress += stateProgress / m_States.Count;

            if (Progress != null)
                Progress(this, new ProgressEventArgs(m_States[m_CurrentStateIndex].Name, stateProgress, overallProgress));
        }

        /// <summary>
        /// Only the running state is asked to cancel; later states are never started if it does not
        /// complete. Once the last state has completed there is nothing left to cancel.
        /// </summary>
        internal void Cancel()
        {
            if (m_CurrentStateIndex < m_States.Count)
                m_States[m_CurrentStateIndex].Cancel();
        }
    }
}
