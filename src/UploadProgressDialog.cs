/*
 * Shows two progress bars and a status label for an UploadThread that runs the given upload
 * states, and closes itself when the thread reports completion or an error. The thread's events
 * may arrive off the UI thread, so each handler re-posts itself with BeginInvoke and touches
 * controls only on the UI thread. Progress fractions are scaled by 100 into the bars, and the
 * Cancel button only forwards the request to the thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZaltaTra
{
    public partial class UploadProgressDialog : Form
    {
        /// <summary>
        /// The upload starts once the dialog is shown, so its events always find the window handle.
        /// </summary>
        public UploadProgressDialog(List<UploadStateBase> list)
        {
            InitializeComponent();
            m_Thread = new UploadThread(list);
            m_Thread.Progress += m_Thread_Progress;
            m_Thread.Complete += m_Thread_Complete;
            m_Thread.Error += m_Thread_Error;
            Shown += (sender, e) => m_Thread.Start();
        }

        void m_Thread_Error(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new EventHandler(m_Thread_Error), sender, e);
            }
            else
            {
                // Failures close the dialog without showing a message here.
                Close();
            }
        }

        void m_Thread_Complete(object sender, EventArgs e)
        {
            if (pbrCurrentState.InvokeRequired)
            {
                BeginInvoke(new EventHandler(m_Thread_Complete), sender, e);
            }
            else
            {
                pbrCurrentState.Value = pbrCurrentState.Maximum;
                pbrOverall.Value = pbrOverall.Maximum;
                MessageBox.Show("Upload complete.");
                Close();
            }
        }

        void m_Thread_Progress(object sender, UploadThread.ProgressEventArgs e)
        {
            // Progress arriving before the window handle exists is dropped, since BeginInvoke
            // needs a handle.
            if(IsHandleCreated) 
            {
                if (pbrCurrentState.InvokeRequired)
                {
                    BeginInvoke(new EventHandler<UploadThread.ProgressEventArgs>(m_Thread_Progress), sender, e);
                }
                else
                {
                    // Example: StateProgress 0.42 sets the bar to 42, the bars keeping their
                    // default range of 0 to 100.
                    pbrCurrentState.Value = (int)(e.StateProgress * 100);
                    pbrOverall.Value = (int)(e.OverallProgress * 100);
                    lblStatus.Text = e.StateName;
                }
            }
        }

        private void tableLayoutPanel1_Paint(object sender, PaintEventArgs e)
        {

        }

        private void lblOverall_Click(object sender, EventArgs e)
        {

        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            m_Thread.Cancel();
        }
    }
}
