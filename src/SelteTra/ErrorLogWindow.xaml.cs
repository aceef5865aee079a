/*
 * Shows the device's error memory in a list and lets the user re-read it, clear it or save it as
 * CSV. Each device operation follows the same sequence. The buttons are disabled, EnsureConnected
 * waits for the device on a worker thread, and the HIDBootloader call runs on a worker thread. The
 * status label is then updated and the buttons re-enabled on the UI thread. ReadLog stores the
 * parsed log in _lastLog, PopulateList turns it into DtcRow items sorted by age, and saving writes
 * those same rows out. Closing the window cancels the shared token, after which pending operations
 * return without touching the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SelteTra
{
    public partial class ErrorLogWindow : Window
    {
        readonly HIDBootloader _hbl;
        readonly Dictionary<byte, (string Name, string Description)> _errorCodes;
        readonly CancellationTokenSource _cts = new CancellationTokenSource();
        ParsedErrorLog _lastLog;

        /// <summary>
        /// With a 200 ms poll, the 30 s wait makes roughly 150 connection attempts before giving
        /// up.
        /// </summary>
        const int ReconnectTimeoutMs = 30000; // how long to wait for the unit to come back
        const int ReconnectPollMs = 200;

        public ErrorLogWindow(HIDBootloader hbl, Dictionary<byte, (string Name, string Description)> errorCodes)
        {
            InitializeComponent();

            _hbl = hbl;
            _errorCodes = errorCodes;

            // The first read starts automatically once the window is shown.
            Loaded += async (_, __) => await ReadLog();
        }

        protected override void OnClosed(EventArgs e)
        {
            _cts.Cancel();
            _cts.Dispose();
            base.OnClosed(e);
        }

        bool TryConnect()
        {
            return _hbl.GetDevice();
        }

        /// <summary>
        /// Runs on a worker thread and blocks with Thread.Sleep, which is why status updates go
        /// through the dispatcher. One immediate attempt is made before the waiting message
        /// appears, and the method returns false on timeout or cancellation.
        /// </summary>
        bool EnsureConnected(CancellationToken token)
        {
            if (TryConnect()) return true;

            UpdateStatus("Device not connected — waiting to reconnect...");

            var deadline = DateTime.UtcNow.AddMilliseconds(ReconnectTimeoutMs);
            while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(ReconnectPollMs);
                if (TryConnect()) return true;
            }
            return false;
        }

        void UpdateStatus(string text)
        {
            // Invoke blocks the calling worker until the label has been updated on the UI thread.
            lblStatus.Dispatcher.Invoke(() => lblStatus.Text = text);
        }

        async Task ReadLog()
        {
            SetButtons(false);
            lblStatus.Text = "Connecting...";

            var token = _cts.Token;
            bool connected = await Task.Run(() => EnsureConnected(token), token);
            // On cancellation the method returns without re-enabling the buttons, since the window
            // is closing.
            if (token.IsCancellationRequested) return;

            if (!connected)
            {
                lblStatus.Text = "Device not found — plug in and click Read to try again.";
                SetButtons(true);
                return;
            }

            lblStatus.Text = "Reading...";

            byte[] raw = null;
            Exception readEx = null;
            // Read exceptions are captured instead of thrown, so the cancellation check runs
            // before any status text is written.
            try
            {
                raw = await Task.Run(() => _hbl.ReadErrorMemory(), token);
            }
            catch (Exception ex)
            {
                readEx = ex;
            }

            if (token.IsCancellationRequested) return;

            if (readEx != null)
            {
                lblStatus.Text = "Read failed: " + readEx.Message;
                SetButtons(true);
                return;
            }

            try
            {
                _lastLog = ErrorLogParser.Parse(raw);
                PopulateList();
                // Pluralises the count: 1 gives "1 active DTC" and 3 gives "3 active DTCs".
                lblStatus.Text = $"Read at {DateTime.Now:HH:mm:ss}  —  {_lastLog.Records.Count} active DTC{(_lastLog.Records.Count == 1 ? "" : "s")}";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Parse failed: " + ex.Message;
            }
            finally
            {
                SetButtons(true);
            }
        }

        void PopulateList()
        {
            // Unknown ages sort last because AgeValue returns uint.MaxValue for them. With current
            // boot 100, records last seen at 98 (count 2), 98 (count 5) and 90 have ages 2, 2 and
            // 10, so they are ordered count 5, count 2, then the age-10 record.
            uint currentBoot = _lastLog.CurrentBoot;

            // Most recent first (smallest age), and within that the most frequent first
            var sorted = _lastLog.Records
                .OrderBy(r => AgeValue(currentBoot, r.LastBootCnt))
                .ThenByDescending(r => r.Count)
                .ToList();

            // A code missing from _errorCodes leaves info as the default tuple with null fields,
            // which is shown as "Unknown" with an empty description.
            var rows = sorted.Select(r =>
            {
                // IsRecent mirrors the FLAG_ALL bit of the record's flags.
                bool recent = (r.Flags & ErrorLogParser.FLAG_ALL) != 0;
                _errorCodes.TryGetValue(r.Code, out var info);

                return new DtcRow
                {
                    Age = FormatAge(currentBoot, r.LastBootCnt),
                    Count = r.Count,
                    PerBoot = r.BootWriteCount,
                    CodeHex = $"0x{r.Code:X2}",
                    Name = info.Name ?? "Unknown",
                    FirstAge = FormatAge(currentBoot, r.FirstBootCnt),
                    DataHex = FormatData(r.Data),
                    Description = info.Description ?? "",
                    IsRecent = recent,
                };
            }).ToList();

            listView.ItemsSource = rows;
        }

        async void BtnRead_Click(object sender, RoutedEventArgs e)
        {
            await ReadLog();
        }

        async void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Clear the error log stored on the device?\nThis cannot be undone.",
                "Clear error log", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            // Only an explicit OK continues; closing the dialog returns Cancel.
            if (confirm != MessageBoxResult.OK) return;

            SetButtons(false);
            lblStatus.Text = "Connecting...";

            var token = _cts.Token;
            bool connected = await Task.Run(() => EnsureConnected(token), token);
            if (token.IsCancellationRequested) return;

            if (!connected)
            {
                lblStatus.Text = "Device not found — plug in and try again.";
                SetButtons(true);
                return;
            }

            lblStatus.Text = "Clearing...";

            bool ok = false;
            Exception clearEx = null;
            try
            {
                ok = await Task.Run(() => _hbl.ClearErrorMemory(), token);
            }
            catch (Exception ex)
            {
                clearEx = ex;
            }

            if (token.IsCancellationRequested) return;

            if (clearEx != null)
            {
                lblStatus.Text = "Clear failed: " + clearEx.Message;
                SetButtons(true);
                return;
            }

            // ClearErrorMemory can report failure by returning false without throwing, and that
            // case gets its own message.
            if (!ok)
            {
                lblStatus.Text = "Clear command failed.";
                SetButtons(true);
                return;
            }

            lblStatus.Text = "Cleared. Reading back...";
            // A successful clear is confirmed by reading the memory back; ReadLog disables the
            // buttons and reconnects again.
            await ReadLog();
        }

        void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // Saves the rows currently shown, in their displayed order, instead of doing a fresh
            // read.
            var rows = listView.ItemsSource as IEnumerable<DtcRow>;
            if (rows == null || !rows.Any())
            {
                MessageBox.Show("Nothing to save — read the log first.", "Save", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Save error log",
                Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt",
                DefaultExt = "csv",
                FileName = $"error_log_{DateTime.Now:yyyyMMdd_HHmm}",
            };

            if (dlg.ShowDialog() != true) return;

            var sb = new StringBuilder();
            // The header columns follow the order of the fields written for each row below.
            sb.AppendLine("Age (boot counts),Count,/boot,Code,Name,First seen (boot counts),Data,Recent,Description");

            foreach (var r in rows)
            {
                // Name and Description are quoted, with their own quotes doubled, so that commas
                // and quotes inside them stay in one field.
                sb.AppendLine($"{r.Age},{r.Count},{r.PerBoot},{r.CodeHex},\"{r.Name.Replace("\"", "\"\"")}\",{r.FirstAge},{r.DataHex},{r.IsRecent},\"{r.Description.Replace("\"", "\"\"")}\"");
            }

            try
            {
                // Encoding.UTF8 writes a byte-order mark at the start of the file.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception saveEx)
            {
                lblStatus.Text = "Save failed: " + saveEx.Message;
                return;
            }
            lblStatus.Text = "Saved to " + Path.GetFileName(dlg.FileName);
        }

        void SetButtons(bool enabled)
        {
            btnRead.IsEnabled = enabled;
            btnClear.IsEnabled = enabled;
            btnSave.IsEnabled = enabled;
        }

        // ---- formatting helpers ----

        static uint AgeValue(uint currentBoot, uint recordBoot)
        {
            // 0xFFFFFFFF serves as the unknown-age marker. A real age can never reach it, because
            // currentBoot is at most 0xFFFFFFFE past this check. So current 120 and record 115
            // give 5, while a record boot above the current one also counts as unknown.
            if (currentBoot == 0xFFFFFFFF || recordBoot == 0xFFFFFFFF) return uint.MaxValue;
            if (currentBoot < recordBoot) return uint.MaxValue; // recorded after the current boot count
            return currentBoot - recordBoot;
        }

        static string FormatAge(uint currentBoot, uint recordBoot)
        {
            uint age = AgeValue(currentBoot, recordBoot);
            return age == uint.MaxValue ? "?" : age.ToString();
        }

        static string FormatData(uint data)
        {
            // Zero shows as "-"; any other value gets eight hex digits, so 0x1A2B becomes
            // "0x00001A2B".
            return data == 0 ? "-" : $"0x{data:X8}";
        }
    }

    // View model for a ListView row; public properties for WPF binding
    class DtcRow
    {
        /// <summary>
        /// "?" when the age is unknown.
        /// </summary>
        public string Age { get; set; }
        public byte Count { get; set; }
        public byte PerBoot { get; set; }
        public string CodeHex { get; set; }
        public string Name { get; set; }
        public string FirstAge { get; set; }
        public string DataHex { get; set; }
        public string Description { get; set; }
        public bool IsRecent { get; set; }
    }
}
