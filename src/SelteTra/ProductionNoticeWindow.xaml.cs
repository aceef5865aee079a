/*
 * Shows a notice whose OK button stays disabled for a countdown, so the user must wait
 * lockTimeSeconds before dismissing it with a true DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SelteTra
{
    public partial class ProductionNoticeWindow : Window
    {
        DispatcherTimer _countdownTimer;
        int _secondsRemaining;

        public ProductionNoticeWindow(string message, int lockTimeSeconds)
        {
            InitializeComponent();

            txtMessage.Text = message ?? string.Empty;

            // Negative times are clamped to zero, which enables OK at once and never creates the
            // timer.
            _secondsRemaining = Math.Max(0, lockTimeSeconds);

            if (_secondsRemaining <= 0)
            {
                EnableOk();
            }
            else
            {
                btnOk.IsEnabled = false;
                btnOk.Content = $"OK ({_secondsRemaining})";

                _countdownTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1)
                };
                _countdownTimer.Tick += CountdownTimer_Tick;
                _countdownTimer.Start();
            }
        }

        void CountdownTimer_Tick(object sender, EventArgs e)
        {
            // With 3 seconds the button reads OK (3), then OK (2) and OK (1), and it is enabled on
            // the third tick.
            _secondsRemaining--;

            if (_secondsRemaining <= 0)
            {
                _countdownTimer.Stop();
                EnableOk();
            }
            else
            {
                btnOk.Content = $"OK ({_secondsRemaining})";
            }
        }

        void EnableOk()
        {
            btnOk.Content = "OK";
            btnOk.IsEnabled = true;
            btnOk.Focus();
        }

        void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional is needed because no timer exists when the lock time was zero.
            _countdownTimer?.Stop();
            DialogResult = true;
            Close();
        }
    }
}
