/*
 * Runs a repeated read-and-compare test against an ECU through the globally shared device and
 * shows pass and fail counts per channel. Start launches two background workers. One sets up the
 * session, then loops: it reads micro memory, external flash and, for the boot protocol, EEPROM,
 * compares each image with a reference file and bumps an OK or KO counter. The other animates the
 * first progress bar. Stop clears loop to end the read loop, and isGoing is cleared when the
 * session ends, which stops the animation. Device progress events are relayed through the
 * operation worker to the UI thread, where they move both progress bars.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using DeviceCommunication;
using System.ComponentModel;
using AlienCommonResources;
using AlienCommonResources.Devices;

namespace AlienProgramming.Pages
{
    /// <summary>
    /// Interaction logic for TestCEPage.xaml
    /// </summary>
    public partial class TestCEPage : Page
    {
        /// <summary>
        /// Runs the whole device session and also relays device progress events, which is why it
        /// must report progress.
        /// </summary>
        private readonly BackgroundWorker operationBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Shows a repeating animation that is independent of the device's real progress.
        /// </summary>
        private readonly BackgroundWorker progressBarBackgroundWorker = new BackgroundWorker();
        private AlienDevice device;
        /// <summary>
        /// Cleared by Stop and checked only at the top of each read iteration, so an iteration that
        /// has started still completes all of its reads.
        /// </summary>
        private bool loop;
        /// <summary>
        /// Keeps the animation worker running; it is cleared after the device is disconnected, or
        /// in the completion handler when setup fails earlier.
        /// </summary>
        private bool isGoing;

        public TestCEPage()
        {
            InitializeComponent();
            device = AlienGlobals.DeviceManager.device;
            // With no device, no handlers or workers are wired here and the radio buttons are not
            // enabled by this code.
            if (device != null)
            {
                // Device events reach the page only while it is shown, so the device does not keep
                // a page that was left alive.
                Loaded += (s, e) => device.ECUProcessChanged += ProgressChanged;
                Unloaded += (s, e) => device.ECUProcessChanged -= ProgressChanged;
                this.progressBarBackgroundWorker.WorkerReportsProgress = true;
                this.progressBarBackgroundWorker.ProgressChanged += this.ProgressBarProgressChanged;
                this.progressBarBackgroundWorker.DoWork += this.ProgressBarDoWork;
                this.progressBarBackgroundWorker.RunWorkerCompleted += this.ProgressBarCompleted;
                this.operationBackgroundWorker.WorkerReportsProgress = true;
                this.operationBackgroundWorker.ProgressChanged += this.OperationProgressChanged;
                this.operationBackgroundWorker.DoWork += this.OperationDoWork;
                this.operationBackgroundWorker.RunWorkerCompleted += this.OperationProgressCompleted;
                // Checking either radio button is what enables Start, so these are enabled only
                // after both workers are wired.
                OBDRadioButton.IsEnabled = true;
                BootRadioButton.IsEnabled = true;
            }
        }


        /// <summary>
        /// OBD mode reads only micro and flash, so the BDM counters are hidden.
        /// </summary>
        private void OBDRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            button_Start.IsEnabled = true;
            label_BDM.Visibility = Visibility.Hidden;
            textBox_BDM_KO.Visibility = Visibility.Hidden;
            textBox_BDM_OK.Visibility = Visibility.Hidden;

        }

        /// <summary>
        /// Boot mode adds the EEPROM read, whose results go to the BDM counters shown here.
        /// </summary>
        private void BootRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            button_Start.IsEnabled = true;
            textBox_BDM_KO.IsEnabled = true;
            textBox_BDM_OK.IsEnabled = true;
            label_BDM.Visibility = Visibility.Visible;
            textBox_BDM_KO.Visibility = Visibility.Visible;
            textBox_BDM_OK.Visibility = Visibility.Visible;
        }

        private void Button_Start_Click(object sender, RoutedEventArgs e)
        {
            this.SetOperationProgressText("");
            button_Start.IsEnabled = false;
            button_Stop.IsEnabled = true;
            // Locking the mode choice keeps the visible counters matching the protocol the worker
            // uses until the completion handler unlocks it.
            OBDRadioButton.IsEnabled = false;
            BootRadioButton.IsEnabled = false;
            loop = true;
            isGoing = true;
            // The worker casts this argument to bool, and true selects the OBD protocol.
            this.operationBackgroundWorker.RunWorkerAsync(OBDRadioButton.IsChecked);
            // Both flags are set before either worker starts, so neither loop exits at once.
            this.progressBarBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs once isGoing turns false and leaves the bar full.
        /// </summary>
        private void ProgressBarCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            firstProgressBar.Value = 100;
            firstProgressBarText.Text = "100%";
        }
        private void ProgressBarProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            firstProgressBar.Value = e.ProgressPercentage;
            firstProgressBarText.Text = String.Format("{0}%", e.ProgressPercentage.ToString());
        }
        private void ProgressBarDoWork(object sender, DoWorkEventArgs e)
        {
            // Reports i+1 every 50 ms. When i reaches 99 it is reset to 0, and the loop increment
            // makes it 1. The first pass therefore shows 1 to 100 and later passes show 2 to 100,
            // about five seconds each, until isGoing is cleared.
            for (var i = 0; i < 100 && isGoing; i++)
            {
                Thread.Sleep(50);
                this.progressBarBackgroundWorker.ReportProgress(i + 1);
                if (i == 99)
                {
                    i = 0;
                }
            }
        }


        /// <summary>
        /// Two arrays are equal only with the same length and identical bytes. For example, a
        /// 4-byte and a 5-byte image fail the length check before any byte is compared.
        /// </summary>
        private bool FileCompare(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }

        private void OperationDoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = "";
            // Counters are zeroed on the UI thread before any read, so the increments start from
            // parsable text.
            this.ResetContatori();

            // Each setup step runs only if the previous result code is correct. A failing step
            // ends the worker without the disconnect and exit calls, and the completion handler
            // then clears isGoing.
            var setOperationModeRes = device.SetOperationMode(OperationMode.PROGRAMMING);
            if (setOperationModeRes.ResultCodeIsCorrect())
            {
                // The same reference image is compared with every channel's read. If the file is
                // missing, the read throws and ends the worker.
                var fileToCheck = System.IO.File.ReadAllBytes("FILETOCHECK.bin");

                var protocol = string.Empty;
                if ((bool)e.Argument)
                {
                    protocol = "obd";
                }
                else
                {
                    protocol = "boot";
                }
                // Produces obd.prt or boot.prt, which is read from the working directory and
                // imported under that name.
                var protocolFile = string.Format("{0}.prt", protocol);
                var pbProtocol = System.IO.File.ReadAllBytes(protocolFile);
                var protocolRes = device.ImportProtocol(pbProtocol, protocolFile);
                if (protocolRes.ResultCodeIsCorrect())
                {
                    var startProtocolRes = device.StartProtocol(1);
                    if (startProtocolRes.ResultCodeIsCorrect())
                    {
                        var microInfo = default(DeviceCommunication.DeviceCommunication.TD_MICRO_INFO);
                        var extFlashInfo = default(DeviceCommunication.DeviceCommunication.TD_EXTFLASH_INFO);
                        var pluginInfo = default(DeviceCommunication.DeviceCommunication.ST_PLUGIN_INFO);
                        // ReadECU fills the micro descriptor by ref, and its shadow count later
                        // decides the shadow flag of every micro read.
                        var readEcuRes = device.ReadECU(ref microInfo, ref extFlashInfo, ref pluginInfo);
                        if (readEcuRes.ResultCodeIsCorrect())
                        {
                            while (loop)
                            {

                                // Each read receives a null buffer by ref and fills it; a failed
                                // result code counts as KO without any comparison.
                                byte[] memory = null;
                                var shadow = microInfo.wNumberOfShadows > 0;
                                var microReadRes = device.ReadMicro(ref memory, true, shadow);
                                if (!microReadRes.ResultCodeIsCorrect())
                                    this.IncrementaContatore(textBox_KLine_KO);

                                else if (FileCompare(memory, fileToCheck))
                                {
                                    this.IncrementaContatore(textBox_KLine_OK);
                                }
                                else
                                    this.IncrementaContatore(textBox_KLine_KO);

                                memory = null;
                                var externalFlashRead = device.ReadFlash(ref memory, true);
                                if (!externalFlashRead.ResultCodeIsCorrect())
                                    this.IncrementaContatore(textBox_CAN_KO);

                                else if (FileCompare(memory, fileToCheck))
                                {
                                    this.IncrementaContatore(textBox_CAN_OK);
                                }
                                else
                                    this.IncrementaContatore(textBox_CAN_KO);

                                // EEPROM is read only in boot mode, so the BDM counters change
                                // only then.
                                if ("boot" == protocol)
                                {
                                    memory = null;
                                    var eepromRes = device.ReadEeprom(ref memory, true);
                                    if (!eepromRes.ResultCodeIsCorrect())
                                        this.IncrementaContatore(textBox_BDM_KO);

                                    else if (FileCompare(memory, fileToCheck))
                                    {
                                        this.IncrementaContatore(textBox_BDM_OK);
                                    }
                                    else
                                        this.IncrementaContatore(textBox_BDM_KO);
                                }


                            }
                        }
                        // Reached after Stop ends the loop, or directly after a failed ReadECU.
                        // The device is disconnected and leaves boot mode before the animation is
                        // told to stop.
                        device.DisconnectECUAndSendLog();
                        device.ExitBootMode();
                        isGoing = false;
                    }
                }
            }
        }
        
        private void OperationProgressCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                // Re-enters itself on the UI thread through a synchronous Invoke.
                this.Dispatcher.Invoke(() => OperationProgressCompleted(sender, e));
            }
            else
            {
                // Setup failures return before isGoing is cleared in the worker, so clearing it
                // here is what stops the animation in that case.
                isGoing = false;
                // An error of the worker, such as a missing reference or protocol file, is shown
                // instead of the completion text.
                SetOperationProgressText(e.Error == null ? "Operazione completata" : e.Error.Message);
                // Restores the controls that Start disabled so a new run can begin.
                button_Start.IsEnabled = true;
                button_Stop.IsEnabled = false;
                OBDRadioButton.IsEnabled = true;
                BootRadioButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The device may raise this off the UI thread. It is forwarded as the user state of a
        /// progress report, and BackgroundWorker raises that report through the synchronization
        /// context captured when the worker started.
        /// </summary>
        private void ProgressChanged(object sender, ProcessEventArgs e)
        {
            if (e != null)
            {
                this.operationBackgroundWorker.ReportProgress(0, e);
            }
        }

        private void OperationProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!this.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                this.Dispatcher.Invoke(() => OperationProgressChanged(sender, e));
            }
            else
            {
                var args = (ProcessEventArgs)e.UserState;
                // Only these two message types are handled, and any other type is ignored.
                switch (args.messageType)
                {
                    case 32770:
                        // Both bars return to zero.
                        this.SetProgressValues(0, 0);
                        break;
                    case 32771:
                        // Values above the first bar's Maximum are dropped. A wParam of 0 targets
                        // the first bar and any other value targets the second, with -1 leaving
                        // the other bar unchanged.
                        if (args.lParam <= firstProgressBar.Maximum)
                        {
                            if (args.wParam == 0)
                                this.SetProgressValues(args.lParam, -1);
                            else
                                this.SetProgressValues(-1, args.lParam);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// A negative argument leaves that bar untouched.
        /// </summary>
        private void SetProgressValues(int firstProgressValue, int secondProgressValue)
        {
            if (secondProgressValue >= 0)
            {
                secondProgressBar.Value = secondProgressValue;
            }
            if (firstProgressValue >= 0)
            {
                firstProgressBar.Value = firstProgressValue;
                // For example, a value of 50 with a Maximum of 200 gives 0.25 * 100 = 25, shown as
                // 25%. The float is formatted without rounding, so 1 of 3 shows about 33.33333%.
                var percent = firstProgressValue / (float)firstProgressBar.Maximum * 100.0f;
                firstProgressBarText.Text = String.Format("{0}%", percent);
                // The text color follows the second bar's current value: white above 45, dark gray
                // otherwise.
                if (secondProgressBar.Value > 45)
                {
                    firstProgressBarText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("White");
                }
                else
                {
                    firstProgressBarText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FF2D2D2D");
                }
            }

        }

        private void SetOperationProgressText(string text)
        {
            if (!this.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                // The synchronous Invoke makes the worker wait until the label is updated.
                this.Dispatcher.Invoke(() => SetOperationProgressText(text));
            }
            else
            {
                label_operationInProgress.Content = text;
            }
        }
        private void ResetContatori()
        {
            if (!this.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                // The worker waits for this reset, so no increment can run before the counters
                // read zero.
                this.Dispatcher.Invoke(() => ResetContatori());
            }
            else
            {
                textBox_KLine_KO.Text = "0";
                textBox_KLine_OK.Text = "0";
                textBox_CAN_KO.Text = "0";
                textBox_CAN_OK.Text = "0";
                textBox_BDM_KO.Text = "0";
                textBox_BDM_OK.Text = "0";
            }
        }
        private void IncrementaContatore(TextBox textBox)
        {
            if (!this.Dispatcher.CheckAccess()) // CheckAccess returns true if you're on the dispatcher thread
            {
                this.Dispatcher.Invoke(() => IncrementaContatore(textBox));
            }
            else
            {
                // The text is parsed back as an integer, so the counter holds no separate numeric
                // field.
                var cont = Int32.Parse(textBox.Text);
                cont += 1;
                textBox.Text = cont.ToString();
            }
        }

        private void Button_Stop_Click(object sender, RoutedEventArgs e)
        {
            SetOperationProgressText("Terminando operazione in corso...");
            // Only the read loop flag is cleared. The worker finishes its current iteration, then
            // disconnects, and the completion handler replaces this text and re-enables Start.
            loop = false;



        }
    }
}
