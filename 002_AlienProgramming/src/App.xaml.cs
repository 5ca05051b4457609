using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using AlienCommonResources;
using AlienCommonResources.BackgroundServices;
using AlienCommonResources.Devices;
using AlienCommonResources.Events;
using AlienProgramming.Pages;
using DeviceCommunication;

namespace AlienProgramming
{
    /// <summary>
    /// The start: prepares AlienGlobals, follows the device through the device manager, tests the
    /// connection, shows the CE test page once a device is registered, answers the long-operation
    /// helper with a dialog, and opens the manual link given on the command line.
    /// </summary>
    public partial class App : Application
    {
        private NavigationWindow m_main;
        private Window m_dialog;
        private TextBlock m_dialogText;
        private ProgressBar m_dialogBar;
        private StackPanel m_placeholder;
        private TextBlock m_deviceText;
        private ProgressBar m_deviceBar;
        /// <summary>1 while a device is connecting and registering.</summary>
        private int m_connecting;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            foreach (string dir in new[] { AlienGlobals.BinDir, AlienGlobals.DllDir, AlienGlobals.UpdateDir, AlienGlobals.TempDir, AlienGlobals.DatabaseDir,
                Path.Combine(AlienGlobals.RootDir, "Log"), Path.Combine(AlienGlobals.RootDir, "UserSettings") })
            {
                Directory.CreateDirectory(dir);
            }
            var settings = new JsonHelper();
            if (!settings.SystemDataIsValid()) settings.ResetSystemData();
            if (!settings.UserSettingsIsValid()) settings.ResetUserSettings();
            string language = settings.WhichLangIsAlreadySet();
            if (settings.IsLangSupported(language)) AlienGlobals.Language = language;
            settings.ReadAllColumnsVisibility();

            // The placeholder is the device panel: the device manager's connection text and progress.
            m_deviceText = new TextBlock { Text = "...", Margin = new Thickness(10) };
            m_deviceBar = new ProgressBar { Height = 16, Margin = new Thickness(10) };
            m_placeholder = new StackPanel();
            m_placeholder.Children.Add(m_deviceText);
            m_placeholder.Children.Add(m_deviceBar);
            m_main = new NavigationWindow { Title = "Alien", ShowsNavigationUI = false, Width = 960, Height = 540, Content = m_placeholder };
            MainWindow = m_main;
            m_main.Show();
            if (e.Args.Length > 0)
            {
                AlienGlobals.CurrentOpenManuals++;
                new ManualWindow(e.Args[0]).Show();
            }

            AlienGlobals.longOperationHelper.Changed += (s, a) => Dispatcher.Invoke(() => LongOperation(a));
            AlienGlobals.connectDeviceEvent.Changed += DeviceChanged;
            AlienGlobals.DeviceManager = new DeviceManager();
            var usbDetection = new BackgroundWorker();
            usbDetection.DoWork += AlienGlobals.DeviceManager.USBDetectionEvent;
            usbDetection.RunWorkerAsync();
            Task.Run(() => AlienGlobals.DeviceManager.SearchForConnectedDevice(CommunicationType.USB));
            new ConnectionTestService().InitializeService();
        }

        /// <summary>WakeUpThread is a foreground thread: ending the device's session lets the process end.</summary>
        protected override void OnExit(ExitEventArgs e)
        {
            AlienGlobals.DeviceManager?.Terminate();
            base.OnExit(e);
        }

        private void DeviceChanged(object sender, ConnectDeviceEventArgs e)
        {
            switch (e.Action)
            {
                case ConnectDeviceAction.Connect:
                    // Every USB change raises Connect while one device is listed: it is ignored
                    // while a device is connecting or registered. Connecting waits on the
                    // long-operation helper, so it runs off the UI thread.
                    if (AlienGlobals.DeviceManager.device == null && Interlocked.CompareExchange(ref m_connecting, 1, 0) == 0)
                    {
                        Task.Run(ConnectAndRegister);
                    }
                    break;
                case ConnectDeviceAction.Disconnect:
                    // A running CE test is stopped as its Stop button stops it before the page is left.
                    Dispatcher.Invoke(() =>
                    {
                        if (m_main.Content is TestCEPage page && page.button_Stop.IsEnabled) page.button_Stop.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    });
                    AlienGlobals.DeviceManager.UnregisterDevice(AlienGlobals.DeviceManager.device);
                    Dispatcher.Invoke(() => m_main.Navigate(m_placeholder));
                    break;
                case ConnectDeviceAction.CreateProgressBar:
                    Dispatcher.Invoke(() => (m_deviceBar.Minimum, m_deviceBar.Maximum, m_deviceBar.Value) = (e.Minimum, e.Maximum, e.Value));
                    break;
                case ConnectDeviceAction.UpdateProgressBar:
                    Dispatcher.Invoke(() => m_deviceBar.Value = e.Value);
                    break;
                case ConnectDeviceAction.UpdateText:
                    Dispatcher.Invoke(() => m_deviceText.Text = e.Text);
                    break;
            }
        }

        private void ConnectAndRegister()
        {
            DeviceManager manager = AlienGlobals.DeviceManager;
            AlienDevice device = null;
            try
            {
                if (manager.ConnectDevice(CommunicationType.USB, ref device).ResultCodeIsCorrect() && device != null
                    && manager.StartAOS(device).ResultCodeIsCorrect()
                    && manager.RegisterDevice(device).ResultCodeIsCorrect() && manager.device != null)
                {
                    Dispatcher.Invoke(() => m_main.Navigate(new TestCEPage()));
                }
                else
                {
                    // The session is closed so that the next plug-in can connect again.
                    device?.Terminate(true);
                }
            }
            finally
            {
                m_connecting = 0;
            }
        }

        /// <summary>The helper's dialog: its text, a bar for progress, and the button the user clicks.</summary>
        private void LongOperation(LongOperationEventArgs e)
        {
            switch (e.Action)
            {
                case LongOperationAction.Show:
                    CloseDialog();
                    m_dialogText = new TextBlock { Text = e.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
                    m_dialogBar = new ProgressBar { Height = 16, Margin = new Thickness(10), IsIndeterminate = e.Indeterminate, Maximum = e.Maximum, Value = e.Value };
                    var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(10) };
                    ok.Click += (s, a) => AlienGlobals.longOperationHelper.Click();
                    var panel = new StackPanel();
                    panel.Children.Add(m_dialogText);
                    panel.Children.Add(e.Mode == LongOperationHelper.PROGRESSBAR ? m_dialogBar : ok);
                    m_dialog = new Window { Owner = m_main, Content = panel, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    // The close box answers the helper as OK does; a dialog the helper closes itself is no longer m_dialog.
                    m_dialog.Closed += (s, a) =>
                    {
                        if (s == m_dialog)
                        {
                            m_dialog = null;
                            AlienGlobals.longOperationHelper.Click();
                        }
                    };
                    m_dialog.Show();
                    break;
                case LongOperationAction.UpdateText:
                    if (m_dialogText != null) m_dialogText.Text = e.Text;
                    break;
                case LongOperationAction.UpdateProgressBar:
                    if (m_dialogBar != null) m_dialogBar.Value = e.Value;
                    break;
                case LongOperationAction.Close:
                    CloseDialog();
                    break;
            }
        }

        private void CloseDialog()
        {
            Window dialog = m_dialog;
            m_dialog = null;
            dialog?.Close();
        }
    }
}
