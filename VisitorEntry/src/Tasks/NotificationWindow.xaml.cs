/*
 * Shows a small topmost pop-up near a screen point that fades in, holds, fades out and then closes
 * itself. The constructor places the window and sets the storyboard key frames from the fade time.
 * A Windows Forms timer counts up in tenth-second steps and closes the window about a second after
 * the fade ends. SetText fills the text and widens the window to the text width plus 75.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Timer = System.Windows.Forms.Timer;

namespace VisitorEntry.Tasks
{
    public partial class NotificationWindow : IDisposable
    {
        private float counter;
        private readonly Timer timer = new Timer();
        /// <summary>
        /// This default is used when the caller passes a zero TimeSpan.
        /// </summary>
        private TimeSpan fadeTime = new TimeSpan(0, 0, 2);

        public NotificationWindow(System.Drawing.Point cursorScreenPosition, TimeSpan timeToFade = new TimeSpan())
        {
            ShowInTaskbar = false;
            InitializeComponent();
            var dpi = VisualTreeHelper.GetDpi(this);
            // The cursor point is in physical pixels, so dividing by the DPI scale gives WPF
            // units. Width is still the XAML 200 here, so Left lands 50 units left of the cursor
            // and Top 60 units above it. At 150% scale, a cursor at (900, 600) gives Left 550 and
            // Top 340.
            Left = (cursorScreenPosition.X / dpi.DpiScaleX) - this.Width + 150;
            Top = (cursorScreenPosition.Y / dpi.DpiScaleY) - this.Height - 20;
            timer.Interval = 100;
            timer.Tick += Timer_Tick;
            AnimationFrames1.KeyFrames[0].KeyTime = new TimeSpan(0, 0, 0, 0);
            AnimationFrames1.KeyFrames[1].KeyTime = new TimeSpan(0, 0, 0, 0, 500);

            if (timeToFade != new TimeSpan())
            {
                fadeTime = timeToFade;
            }

            // Opacity stays full until one second before fadeTime, then drops to zero at fadeTime;
            // with 4 seconds the fade runs from 3 s to 4 s.
            AnimationFrames2.KeyFrames[0].KeyTime = fadeTime - new TimeSpan(0, 0, 0, 1);
            AnimationFrames2.KeyFrames[1].KeyTime = fadeTime;
            Topmost = true;
            timer.Start();
        }

        public void SetText(string textToSet)
        {
           Width = MeasureString(textToSet).Width + 75;
            NotificationText.Text = textToSet;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            counter += 0.1f;
            
            // This uses the Seconds component, so for 4 seconds the window closes after about 50
            // ticks, roughly 5 s after start.
            if (counter > fadeTime.Seconds + 1)
            {
                timer.Stop();
                timer.Dispose();
                Close();
            }
        }

        private Size MeasureString(string candidate)
        {
            var formattedText = new FormattedText(candidate, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(NotificationText.FontFamily, NotificationText.FontStyle, NotificationText.FontWeight,
                    NotificationText.FontStretch),
                NotificationText.FontSize, Brushes.Black, new NumberSubstitution(), 1);

            return new Size(formattedText.Width, formattedText.Height);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            timer.Dispose();
        }
    }
}
