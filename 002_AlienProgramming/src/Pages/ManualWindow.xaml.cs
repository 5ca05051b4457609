using AlienCommonResources;
using MaterialDesignThemes.Wpf;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace AlienProgramming.Pages
{
    /// <summary>
    /// Interaction logic for ManualWindow.xaml
    /// </summary>
    public partial class ManualWindow : Window
    {
        private bool inDrag = false;
        private Point anchorPoint;

        public ManualWindow(string manualLink)
        {
            InitializeComponent();
            Browser.Navigate(new Uri(manualLink));
            }

        /* =========================
         * Methods for Window closing
         * ========================= */
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Sottrae un numero di manuali.
            AlienGlobals.CurrentOpenManuals--;
            // Clamped so an extra close, or a manual opened without incrementing the shared count,
            // never leaves it negative.
            if (AlienGlobals.CurrentOpenManuals < 0)
            {
                AlienGlobals.CurrentOpenManuals = 0;
            }
        }
        /* ===================================
         * Methods for HeaderGrid Drag&Drop
         * =================================== */
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // abbiamo premuto il pulsante sinistro del mouse.
            if (e.ChangedButton == MouseButton.Left)
            {
                // Abbiamo premuto due volte sulla barra di intestazione.
                if (e.ClickCount == 2)
                {
                    ResizeWindow();
                    return;
                }

                // estraiamo il punto per il quale abbiamo premuto il tasto del mouse.
                anchorPoint = this.PointToScreen(e.GetPosition(this));

                // stiamo trascinando la finestra all'interno dello schermo.
                inDrag = true;

                // catturato il mouse.
                this.CaptureMouse();

                // indichiamo che l'evento è stato gestito, in modo da non doverlo gestire come MouseMove.
                e.Handled = true;
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (inDrag)
            {
                Point currentPoint = this.PointToScreen(e.GetPosition(this));

                // Moves the window by the mouse delta since the last event, so the anchor must be
                // refreshed afterwards or each move would add up the full offset again. The delta
                // is in screen pixels and is converted to the window's device-independent units.
                this.Left = this.Left + PixelsToPoints((int)Math.Round(currentPoint.X - anchorPoint.X), "X");
                this.Top = this.Top + PixelsToPoints((int)Math.Round(currentPoint.Y - anchorPoint.Y), "Y");

                anchorPoint = currentPoint;

                // Di default la Window è nella posizione Normal. Se  il mouse va sopra allora massimizzo.
                if (this.WindowState != WindowState.Maximized && this.Top <= 0)
                {
                    this.MaximizeWindow();
                }
            }
        }
        /// <summary>
        /// Quando rilasciamo il tasto del mouse interrompiamo il trascinamento della finestra.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (inDrag)
            {
                this.ReleaseMouseCapture();
                inDrag = false;
                e.Handled = true;
            }
        }
        private void Button_Minimize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
        private void Button_Resize_Click(object sender, RoutedEventArgs e)
        {
            ResizeWindow();
        }
        private void ResizeWindow()
        {
            // il metodo si occupa di riportare la finestra alla forma iniziale, oppure di massimizzarla.
            if (this.WindowState == WindowState.Maximized)
            {
                RestoreWindow();
            }
            else
                MaximizeWindow();
        }
        private void RestoreWindow()
        {
            // Restoring resets to the size declared in the XAML and re-centres on the screen the
            // window is on now, not the primary one.
            this.Height = 540;
            this.Width = 960;
            WindowState = WindowState.Normal;
            CenterWindow(this, GetCurrentScreen(this));
        }
        public static void CenterWindow(Window window, Forms.Screen screen = null)
        {
            // By default center the window on the Primary screen if not provided
            if (screen == null)
                screen = Forms.Screen.PrimaryScreen;

            var monitorWidth = screen.Bounds.Width;
            var monitorHeight = screen.Bounds.Height;
            var intTop = screen.Bounds.Top;
            var intLeft = screen.Bounds.Left;

            window.Left = PixelsToPoints((int)(intLeft + (monitorWidth - PointsToPixels(window.Width, "X")) / 2), "X");
            // The centre is computed in physical pixels of the target screen and then converted
            // back to WPF units, because Screen.Bounds is in pixels while Left/Top/Width/Height
            // are device-independent. Example: a 1920-pixel-wide screen, a 960-unit window at
            // scale 1.0 gives Left = (1920 - 960) / 2 = 480.
            window.Top = PixelsToPoints((int)(intTop + (monitorHeight - PointsToPixels(window.Height, "Y")) / 2), "Y");
        }
        public Forms.Screen GetCurrentScreen(Window window)
        {
            // The handle exists only after the window has been shown; Screen.FromHandle picks the
            // monitor holding most of the window.
            var windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(window);

            return Forms.Screen.FromHandle(windowInteropHelper.Handle);
        }

        public static double PixelsToPoints(int pixels, string direction)
        {
            if (direction == "X")
                return pixels * SystemParameters.WorkArea.Width / Forms.Screen.PrimaryScreen.WorkingArea.Width;
            return pixels * SystemParameters.WorkArea.Height / Forms.Screen.PrimaryScreen.WorkingArea.Height;
        }

        /// <summary>
        /// Restituisce, dalle coordinate logiche, le coordinate assolute; è possibile controllare su
        /// https://www.codeproject.com/Articles/8533/Coordinates-Conversion-between-Absolute-Coordinate
        /// </summary>
        public static double PointsToPixels(double wpfPoints, string direction)
        {
            if (direction == "X")
                return wpfPoints * Forms.Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.WorkArea.Width;
            return wpfPoints * Forms.Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.WorkArea.Height;
        }
        private void MaximizeWindow()
        {
            this.WindowState = WindowState.Maximized;
        }


        private void Button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {         

            // Logo width scales with the window's new size, maximised too, as 500 out of 1920
            // units, so a 960-wide window gets a 250-wide logo.
            AlienLogo.Width = e.NewSize.Width * 500 / 1920;

            // Se la finestra è massimizzata metto il bordo a 0.
            if (this.WindowState == WindowState.Maximized)
            {
                this.GridBrowser.BorderThickness = new Thickness(0);

                // A maximised borderless window extends past the screen edges, so an outer border
                // keeps content visible while the browser border is dropped.
                this.BorderThickness = new Thickness(8);
                Icon_Resize.Kind = PackIconKind.WindowRestore;
            }
            else
            {
                this.GridBrowser.BorderThickness = new Thickness(3, 0, 3, 3);
                this.BorderThickness = new Thickness(0);
                Icon_Resize.Kind = PackIconKind.WindowMaximize;
            }
        }
    }
}
