using System;

namespace DeviceCommunication
{
    /// <summary>
    /// A message the device sends while it works: progress (32770 resets the bars, 32771 sets bar
    /// wParam to lParam) or a message to the software.
    /// </summary>
    public class ProcessEventArgs : EventArgs
    {
        public uint messageType;
        public int wParam;
        public int lParam;

        public ProcessEventArgs(uint i_messageType, int i_wParam, int i_lParam)
        {
            messageType = i_messageType;
            wParam = i_wParam;
            lParam = i_lParam;
        }
    }
}
