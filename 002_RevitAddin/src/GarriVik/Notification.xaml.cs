/*
 * Shows a short message in a window beside the mouse pointer. The window fades in over 300 ms,
 * waits the given number of seconds, then fades out over 500 ms and closes itself. The pointer
 * position comes from the Win32 GetCursorPos call, and the timing runs on the WPF dispatcher, so
 * the window must be created and shown on a UI thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GarriVik
{
    /// <summary>
    /// Interaction logic for Notification.xaml
    /// </summary>
    public partial class Notification : Window
    {
        private string mMessage;
        private float mFadeOutAfterSec;
        
        
        

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out System.Drawing.Point lpPoint);
        public Notification(string message, float fadeOutAfterSec)
        {
            mMessage = message;
            mFadeOutAfterSec = fadeOutAfterSec;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MessageText.Text = mMessage;

            System.Drawing.Point pOut;
            GetCursorPos(out pOut);

            // A 10-unit offset to the right and down keeps the window from sitting under the
            // pointer.
            this.Left = pOut.X + 10;
            this.Top = pOut.Y + 10;

            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            this.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            DispatcherTimer timer = new DispatcherTimer();
            // The wait starts together with the fade-in. For example, with fadeOutAfterSec = 2 the
            // timer fires at 2 s and the window closes at about 2.5 s.
            timer.Interval = TimeSpan.FromSeconds(mFadeOutAfterSec);
            timer.Tick += (s, args) =>
            {
                // Stopped on the first tick so the fade-out runs only once.
                timer.Stop();
                DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(500));
                // Closing waits for the fade-out to finish; closing at once would cut the
                // animation short.
                fadeOut.Completed += (s2, e2) => this.Close();
                this.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            };
            timer.Start();
        }
    }
}
