/*
 * Runs a connectivity check every 30 seconds on a BackgroundWorker kept in AlienGlobals, so other
 * code can reach it. InitializeService must be called once to attach the handlers and start the
 * timer. Each run first checks network time against an NTP pool, then asks the web service entry
 * point for peer status; either failure sets the result to the error status. When a run ends with
 * that status, a dialog shows a translated message and closes once its button is clicked.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AlienCommonResources.BackgroundServices
{
    public class ConnectionTestService
    {
        private Timer m_timer;
        
        public void InitializeService()
        {
            AlienGlobals.ConnectionWorker = new System.ComponentModel.BackgroundWorker();
            AlienGlobals.ConnectionWorker.WorkerSupportsCancellation = true;
            AlienGlobals.ConnectionWorker.DoWork += worker_DoWork;
            AlienGlobals.ConnectionWorker.RunWorkerCompleted += worker_RunWorkerCompleted;

            // The first test runs immediately, then one runs every 30 s; a tick that comes while a
            // test still runs is skipped.
            m_timer = new Timer(state => { if (!AlienGlobals.ConnectionWorker.IsBusy) AlienGlobals.ConnectionWorker.RunWorkerAsync(state); }, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        }

        private void worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            Console.WriteLine("CONNECTION TEST BACKGROUND SERVICE START WORK");
            e.Result = AlienGlobals.CONN_STATUS_OK;
            // Result blocks the worker thread until the time check finishes. The peer check runs
            // only when the time check succeeds.
            if (!AlienGlobals.GetNetworkTime("pool.ntp.org").Result)
            {
                e.Result = AlienGlobals.CONN_STATUS_ERROR;
                return;
            }

            if (AlienGlobals.GetPeerConnectionStatus(AlienGlobals.WS_URL, AlienGlobals.CONN_STATUS_ENTRY_POINT).Status != Model.PeerStatus.Up)
            {
                e.Result = AlienGlobals.CONN_STATUS_ERROR;
                return;
            }
        }

        void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // The type is checked before the cast; an OK result, or anything that is not a string,
            // shows nothing.
            if (e.Result is string && ((string)e.Result).Equals(AlienGlobals.CONN_STATUS_ERROR))
            {                
                // The task is not awaited, so the completion handler returns while the dialog is
                // still waiting.
                waitClick();
            }
        }

        private async System.Threading.Tasks.Task waitClick()
        {
            AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_TEXT", AlienGlobals.GetTranslation("IDS_INTERNET_EXIT_ERROR"));
            bool clicked = false;
            // WaitButtonClicked blocks, so it runs on a pool thread; Close is called only when it
            // returns true.
            await System.Threading.Tasks.Task.Run(() => clicked = AlienGlobals.longOperationHelper.WaitButtonClicked());
            if(clicked)
                AlienGlobals.longOperationHelper.Close();
        }

    }
}
