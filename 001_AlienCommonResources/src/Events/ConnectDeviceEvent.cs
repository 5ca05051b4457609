using System;

namespace AlienCommonResources.Events
{
    public enum ConnectDeviceAction { Connect, Disconnect, CreateProgressBar, UpdateProgressBar, UpdateText, UpdateConnectedPages }

    public class ConnectDeviceEventArgs : EventArgs
    {
        public ConnectDeviceAction Action { get; set; }
        public int Value { get; set; }
        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// What the device manager tells the device panel: a device to connect or gone, the connection
    /// progress bar and its text, and the pages to reset. The program's windows subscribe to Changed.
    /// </summary>
    public class ConnectDeviceEvent
    {
        public int ProgressBarValue { get; set; }

        public event EventHandler<ConnectDeviceEventArgs> Changed;

        private void Raise(ConnectDeviceEventArgs e) => Changed?.Invoke(this, e);

        public void Connect() => Raise(new ConnectDeviceEventArgs { Action = ConnectDeviceAction.Connect });

        public void Disconnect() => Raise(new ConnectDeviceEventArgs { Action = ConnectDeviceAction.Disconnect });

        public void CreateProgressBar(int value, int minimum, int maximum)
        {
            ProgressBarValue = value;
            Raise(new ConnectDeviceEventArgs { Action = ConnectDeviceAction.CreateProgressBar, Value = value, Minimum = minimum, Maximum = maximum });
        }

        public void UpdateProgressBar(int value)
        {
            ProgressBarValue = value;
            Raise(new ConnectDeviceEventArgs { Action = ConnectDeviceAction.UpdateProgressBar, Value = value });
        }

        public void UpdateText(string text) => Raise(new ConnectDeviceEventArgs { Action = ConnectDeviceAction.UpdateText, Text = text });

        public void UpdateConnectedPages() => Raise(new ConnectDeviceEventArgs { Action = ConnectDeviceAction.UpdateConnectedPages });
    }
}
