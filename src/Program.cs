/*
 * Takes address, username, password and file from the command line, builds the upload steps, and
 * runs them in a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZaltaTra
{
    static class Program
    {
        /// <summary>
        /// Arguments: IPADDRESS USERNAME PASSWORD FILE.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string error;
            List<UploadStateBase> states = CreateUploadStates.Create(args[0], args[1], args[2], args[3], out error);
            // A null list means the input was refused, and error holds the text to show.
            if (states == null)
            {
                MessageBox.Show(error);
                return;
            }
            Application.Run(new UploadProgressDialog(states));
        }
    }
}
