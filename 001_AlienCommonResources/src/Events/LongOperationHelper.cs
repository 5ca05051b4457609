using System;
using System.Threading;

namespace AlienCommonResources.Events
{
    public enum LongOperationAction { Show, UpdateText, UpdateProgressBar, Close }

    public class LongOperationEventArgs : EventArgs
    {
        public LongOperationAction Action { get; set; }
        /// <summary>LONGOPERATIONHELPER_BUTTON, _TEXT or _PROGRESSBAR.</summary>
        public string Mode { get; set; }
        public string Text { get; set; }
        public bool Indeterminate { get; set; }
        public int Value { get; set; }
        public int Maximum { get; set; }
    }

    /// <summary>
    /// The dialog of a long operation: the UI shows what Changed says, and hands the user's click
    /// to Click, which releases WaitButtonClicked.
    /// </summary>
    public class LongOperationHelper
    {
        public const string BUTTON = "LONGOPERATIONHELPER_BUTTON", TEXT = "LONGOPERATIONHELPER_TEXT", PROGRESSBAR = "LONGOPERATIONHELPER_PROGRESSBAR";

        private readonly object m_lock = new object();
        private int m_clicks;
        private bool m_closed;

        public event EventHandler<LongOperationEventArgs> Changed;

        public void Show(string mode, string text) => Show(mode, text, false, 0, 0);

        public void Show(string mode, string text, bool indeterminate, int value, int maximum)
        {
            lock (m_lock)
            {
                (m_clicks, m_closed) = (0, false);
            }
            Changed?.Invoke(this, new LongOperationEventArgs { Action = LongOperationAction.Show, Mode = mode, Text = text, Indeterminate = indeterminate, Value = value, Maximum = maximum });
        }

        public void UpdateText(string text) => Changed?.Invoke(this, new LongOperationEventArgs { Action = LongOperationAction.UpdateText, Text = text });

        public void UpdateProgressBar(int value) => Changed?.Invoke(this, new LongOperationEventArgs { Action = LongOperationAction.UpdateProgressBar, Value = value });

        /// <summary>Closes the dialog; a wait still blocked returns false.</summary>
        public void Close()
        {
            lock (m_lock)
            {
                m_closed = true;
                Monitor.PulseAll(m_lock);
            }
            Changed?.Invoke(this, new LongOperationEventArgs { Action = LongOperationAction.Close });
        }

        /// <summary>The user clicked the dialog's button.</summary>
        public void Click()
        {
            lock (m_lock)
            {
                m_clicks++;
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>Blocks until the user clicks (true) or the dialog closes first (false).</summary>
        public bool WaitButtonClicked()
        {
            lock (m_lock)
            {
                while (m_clicks == 0 && !m_closed) Monitor.Wait(m_lock);
                if (m_clicks == 0) return false;
                m_clicks--;
                return true;
            }
        }
    }
}
