using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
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

            m_main = new NavigationWindow { Title = "Alien", ShowsNavigationUI = false, Width = 960, Height = 540, Content = new TextBlock { Text = "..." } };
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

        private void DeviceChanged(object sender, ConnectDeviceEventArgs e)
        {
            if (e.Action == ConnectDeviceAction.Connect)
            {
                // Connecting waits on the long-operation helper, so it runs off the UI thread.
                Task.Run(ConnectAndRegister);
            }
            else if (e.Action == ConnectDeviceAction.Disconnect)
            {
                AlienGlobals.DeviceManager.UnregisterDevice(AlienGlobals.DeviceManager.device);
                Dispatcher.Invoke(() => m_main.Navigate(new TextBlock { Text = "..." }));
            }
        }

        private void ConnectAndRegister()
        {
            DeviceManager manager = AlienGlobals.DeviceManager;
            AlienDevice device = null;
            if (manager.ConnectDevice(CommunicationType.USB, ref device).ResultCodeIsCorrect() && device != null
                && manager.StartAOS(device).ResultCodeIsCorrect()
                && manager.RegisterDevice(device).ResultCodeIsCorrect() && manager.device != null)
            {
                Dispatcher.Invoke(() => m_main.Navigate(new TestCEPage()));
            }
        }

        /// <summary>The helper's dialog: its text, a bar for progress, and the button the user clicks.</summary>
        private void LongOperation(LongOperationEventArgs e)
        {
            switch (e.Action)
            {
                case LongOperationAction.Show:
                    m_dialog?.Close();
                    m_dialogText = new TextBlock { Text = e.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
                    m_dialogBar = new ProgressBar { Height = 16, Margin = new Thickness(10), IsIndeterminate = e.Indeterminate, Maximum = e.Maximum, Value = e.Value };
                    var ok = new Button { Content = "OK", Width = 80, Margin = new Thickness(10) };
                    ok.Click += (s, a) => AlienGlobals.longOperationHelper.Click();
                    var panel = new StackPanel();
                    panel.Children.Add(m_dialogText);
                    panel.Children.Add(e.Mode == LongOperationHelper.PROGRESSBAR ? m_dialogBar : ok);
                    m_dialog = new Window { Owner = m_main, Content = panel, Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
                    m_dialog.Show();
                    break;
                case LongOperationAction.UpdateText:
                    if (m_dialogText != null) m_dialogText.Text = e.Text;
                    break;
                case LongOperationAction.UpdateProgressBar:
                    if (m_dialogBar != null) m_dialogBar.Value = e.Value;
                    break;
                case LongOperationAction.Close:
                    m_dialog?.Close();
                    m_dialog = null;
                    break;
            }
        }
    }
}
