/*
 * Main window of a firmware updater for a HID-attached module. At construction it builds a
 * settings pane from an embedded settings file, then starts Program on a background task. Program
 * waits for the device and reads its bootloader version; a bootloader below 2.0 is first replaced
 * through an embedded updater image. It then compares the flash CRC with the embedded application
 * image, and erases, flashes and verifies it if they differ. Next it triggers a self test, waits
 * for the module to leave and return, and finally reads settings from the device or writes
 * settings to it. Every UI change goes through Dispatcher.Invoke helpers, and OnTaskCompleted on
 * the UI thread either restarts the run, when restartTask is set, or enables the Next and Tokens
 * buttons; settings writes merge the pane's data with a cached device region so the stored unlock
 * codes survive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using SelteTra;

namespace SelteTra
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drives an artificial progress bar while the blocking flash erase runs: each 50 ms tick
        /// adds 5, so the bar reaches 100 after 20 ticks, about one second.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer progressTimer;
        /// <summary>
        /// Shared between ProgressTimer_Tick and Program, which resets it to 0 at the start of
        /// every run.
        /// </summary>
        private int progressValue = 0;

        // App-specific embedded resource paths
        const string appHex = "SelteTra.Files.encrypted_output.hex";
        /// <summary>
        /// Image used only by UpdateBootloaderToV2, which reads its CRC data and flashes it.
        /// </summary>
        const string blHex = "SelteTra.Common.encrypted_BB_BL_Updater.hex";

        /// <summary>
        /// Runs as a field initializer, before the constructor body and outside its try, so an
        /// exception here ends construction of the window. It supplies the app id, CRC, CRC span,
        /// V2 flag and version text that Program checks against the module.
        /// </summary>
        BB.versioninfo vi = BB.GetVersioninfo(appHex);
        /// <summary>
        /// Set after a successful flash; writeSettingsToDevice compares the module's current
        /// version info with it before it writes anything.
        /// </summary>
        HIDBootloader.AppVersionInfo programmedVI;

        HIDBootloader hbl;
        Task workerTask;
        /// <summary>
        /// Replaced by every StartTask, so btnClose_Click always cancels the run that is current.
        /// </summary>
        CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Program sets this to false on entry and to true only as its last step; OnTaskCompleted
        /// reads it to decide whether to show "Done".
        /// </summary>
        public bool success;
        /// <summary>
        /// Set by Program after a bootloader update and consumed and cleared by OnTaskCompleted,
        /// which starts a new run instead of enabling the buttons.
        /// </summary>
        public bool restartTask;

        SettingsLoader settingsLoader;
        DynamicLayoutGenerator settingsLayoutGenerator;
        /// <summary>
        /// Name of the settings file applied at startup. While it is non-null, Program writes the
        /// pane's values to the module instead of reading the module's settings; any user edit
        /// clears it.
        /// </summary>
        string _autoLoadedBbset = null;
        /// <summary>
        /// Stays null unless ErrorLogParser supports this APP_ID.
        /// </summary>
        Dictionary<byte, (string name, string description)> _errorCodes = null;
        ProductionNotice _productionNotice = null;
        ushort APP_ID;
        TokenScheme _tokenScheme = null;
        bool _tokensAvailable = false; // true when device is operational (Next/Tokens buttons active)
        const int CompactWidth = 450;
        const int CompactWidthWithTokens = 570; // 450 + 120 for Tokens button (110 + 10 margin)

        /// <summary>
        /// Width used whenever the log column is collapsed; it switches to CompactWidthWithTokens
        /// when the token scheme is in use.
        /// </summary>
        int _compactWidth = CompactWidth;
        /// <summary>
        /// Together with clickCount, counts rapid clicks on the hidden area; clicks more than 500
        /// ms apart start a new count.
        /// </summary>
        DateTime lastClickTime = DateTime.MinValue;
        int clickCount = 0;

        /// <summary>
        /// The order matters: the settings pane is wired first, then the progress timer, then the
        /// bootloader object and the first run. If anything in the try throws, the wiring after
        /// that point is skipped and the advanced checkbox is hidden, but the update run still
        /// starts.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The embedded image's app id selects the settings layout, error-log support and the
            // device check in Program.
            APP_ID = vi.appID;

            settingsLoader = new SettingsLoader();
            try
            {
                Settings loadedSettings = settingsLoader.LoadSettings("SelteTra.Files.SettingsFile.xml");
                _productionNotice = loadedSettings.OneTimeProductionNotice;
                // Shown once, over the main window, as soon as that is on screen.
                if (_productionNotice != null)
                    Loaded += (s, ev) => new ProductionNoticeWindow(_productionNotice.Text, _productionNotice.LockTime) { Owner = this }.ShowDialog();
                _tokenScheme = loadedSettings.TokenScheme;
                // The generator receives Write_Click as a handler, the same one the Write button
                // uses.
                settingsLayoutGenerator = new DynamicLayoutGenerator(Write_Click);
                settingsLayoutGenerator.GenerateLayout(SettingsPanel, loadedSettings.Groups, APP_ID, loadedSettings.Notices);
                settingsLayoutGenerator.RegisterExternalButtons(btnDeviceWrite, btnSave);
                btnLoad.Click += (s, ev) => settingsLayoutGenerator.LoadSettings();
                btnSave.Click += (s, ev) => settingsLayoutGenerator.SaveSettings();
                btnDefault.Click += (s, ev) => settingsLayoutGenerator.ResetToDefaultSettings();
                btnRead.Click += Read_Click;
                btnDeviceWrite.Click += Write_Click;
                if (ErrorLogParser.IsSupported(APP_ID))
                {
                    _errorCodes = ErrorLogParser.LoadErrorCodes(APP_ID);
                    btnErrorLog.Visibility = Visibility.Visible;
                    btnErrorLog.Click += BtnErrorLog_Click;
                }
                if (_tokenScheme != null && _tokenScheme.Uses)
                {
                    btnTokens.Visibility = Visibility.Visible;
                    btnTokens.Click += BtnTokens_Click;
                    _compactWidth = CompactWidthWithTokens;
                    this.Width = _compactWidth;
                }
                // Any user edit drops the preloaded file, so the next run reads the module's own
                // settings instead of overwriting them.
                settingsLayoutGenerator.OnUserChanged = () =>
                {
                    _autoLoadedBbset = null;
                    panelAutoSettingsFile.Visibility = Visibility.Collapsed;
                };
                // Returns the name of the applied file, or null when none was applied.
                _autoLoadedBbset = settingsLayoutGenerator.CheckAndApplyStartupBbset();
                if (_autoLoadedBbset != null)
                {
                    lblAutoSettingsFile.Text = "Preloaded settings : " + _autoLoadedBbset;
                    panelAutoSettingsFile.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                log($"Could not load settings layout : {ex.Message}");
                chkAdvanced.Visibility = Visibility.Hidden;
            }

            // Must run before StartTask, because Program starts and stops progressTimer.
            InitializeProgressTimer();

            // log is passed in as the bootloader's logging callback, so its messages land in the
            // same text box.
            hbl = new HIDBootloader(log);
            StartTask();
        }
        private void InitializeProgressTimer()
        {
            progressTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            progressTimer.Tick += ProgressTimer_Tick;
        }

        /// <summary>
        /// Runs on the UI thread; it stops itself once progressValue reaches 100 (for example 0, 5,
        /// … 100 after 20 ticks).
        /// </summary>
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            if (progressValue < 100)
            {
                progressValue += 5;
                setPB(progressValue);
            }
            else
            {
                progressTimer.Stop();
            }
        }

        /// <summary>
        /// Widens the window to 850 and opens a 400-wide log column.
        /// </summary>
        private void ChkExpandLog_Checked(object sender, RoutedEventArgs e)
        {
            this.Width = 850;
            LogColumn.Width = new GridLength(400);
            txtLog.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// In advanced mode the checkbox is forced back on, which raises Checked again and
        /// reapplies the same wide layout.
        /// </summary>
        private void ChkExpandLog_Unchecked(object sender, RoutedEventArgs e)
        {
            if (chkAdvanced.IsChecked == true)
            {
                // Advanced mode keeps the log visible — don't let log checkbox collapse the window
                chkExpandLog.IsChecked = true;
                return;
            }
            this.Width = _compactWidth;
            LogColumn.Width = new GridLength(0);
            txtLog.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Cancelling resets IsChecked to false, which raises ChkAdvanced_Unchecked and returns the
        /// window to the compact layout. OK widens the window, makes the log span 5 rows and shows
        /// the settings pane and its buttons.
        /// </summary>
        private void ChkAdvanced_Checked(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Changing the advanced parameters can give unreliable results.\nBe aware of what you change.",
                "Advanced options", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
            {
                this.Width = 850;
                this.Height = 700;
                LogColumn.Width = new GridLength(400);
                txtLog.Visibility = Visibility.Visible;
                chkExpandLog.IsChecked = true;
                Grid.SetRowSpan(txtLog, 5);
                scrollViewer.Visibility = Visibility.Visible;
                SettingsPanel.Visibility = Visibility.Visible;
                buttonPanel.Visibility = Visibility.Visible;

            }
            else
            {
                chkAdvanced.IsChecked = false;
            }
        }
        /// <summary>
        /// Unchecking chkExpandLog here raises ChkExpandLog_Unchecked; because chkAdvanced is
        /// already false at that point, that handler collapses the log as well.
        /// </summary>
        private void ChkAdvanced_Unchecked(object sender, RoutedEventArgs e)
        {
            this.Width = _compactWidth;
            this.Height = 350;
            LogColumn.Width = new GridLength(0);
            txtLog.Visibility = Visibility.Hidden;
            chkExpandLog.IsChecked = false;
            Grid.SetRowSpan(txtLog, 4);
            scrollViewer.Visibility = Visibility.Hidden;
            SettingsPanel.Visibility = Visibility.Hidden;
            buttonPanel.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Opens a modal error-log window that shares the same bootloader connection.
        /// </summary>
        private void BtnErrorLog_Click(object sender, RoutedEventArgs e)
        {
            if (hbl == null) return;
            var errorLogWindow = new ErrorLogWindow(hbl, _errorCodes);
            errorLogWindow.Owner = this;
            errorLogWindow.ShowDialog();
        }

        /// <summary>
        /// Only works while _tokensAvailable is set by btnNextState(true). The token window gets
        /// the cached region and cacheSettingsRegion, so it can update the cache through the same
        /// validity check.
        /// </summary>
        private void BtnTokens_Click(object sender, RoutedEventArgs e)
        {
            if (!_tokensAvailable || hbl == null) return;
            var tokenWindow = new TokenWindow(hbl, _tokenScheme, _settingsRegion, cacheSettingsRegion);
            tokenWindow.Owner = this;
            tokenWindow.ShowDialog();
        }

        /// <summary>
        /// Returns a byte ramp: element i is (i + offset) mod 256, so length 3 with offset 254
        /// gives FE, FF, 00.
        /// </summary>
        public byte[] TestData(int length, int offset)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                data[i] = (byte)((i + offset) % 0x100);
            }
            return data;
        }

        /// <summary>
        /// Callable from any thread: each Dispatcher.Invoke blocks the caller until the UI thread
        /// has appended the text and scrolled to the end.
        /// </summary>
        private void log(String message)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                txtLog.AppendText(message + Environment.NewLine);
            }));
            this.Dispatcher.Invoke(new Action(() =>
            {
                txtLog.ScrollToEnd();
            }));
        }
        /// <summary>
        /// Marshals the progress bar change onto the UI thread, like setPB and setStatus below.
        /// </summary>
        private void setPBindeterminate(bool v)
        {
            this.Dispatcher.Invoke(() =>
            {
                return progressBar.IsIndeterminate = v;
            });
        }
        private void setPB(int v)
        {
            this.Dispatcher.Invoke(() =>
            {
                return progressBar.Value = v;
            });
        }
        /// <summary>
        /// Each status message also goes to the log, so the log holds the full status history.
        /// </summary>
        private void setStatus(String message)
        {
            log(message);
            this.Dispatcher.Invoke(() =>
            {
                return status.Text = message;
            });
        }

        /// <summary>
        /// Next is enabled by subscribing btnNext_Click and disabled by removing one subscription;
        /// it is dimmed rather than disabled. Tokens uses IsHitTestVisible plus _tokensAvailable,
        /// which BtnTokens_Click checks again.
        /// </summary>
        private void btnNextState(bool state)
        {
            if (!state)
            {
                btnNext.Opacity = 0.5;
                btnNext.Click -= btnNext_Click;
            }
            else
            {
                btnNext.Opacity = 1;
                btnNext.Click += btnNext_Click;
            }
            _tokensAvailable = state;
            btnTokens.Opacity = state ? 1 : 0.5;
            btnTokens.IsHitTestVisible = state;
        }

        /// <summary>
        /// Cancels the run, then waits up to 3 s for it on the UI thread. The token is only checked
        /// between steps, so a long hardware call can outlast it, and on timeout the process is
        /// killed. workerTask is the continuation task, so the graceful path completes only after
        /// OnTaskCompleted has run.
        /// </summary>
        private async void btnClose_Click(object sender, RoutedEventArgs e)
        {
            setPBindeterminate(false);
            setStatus("Closing");

            progressTimer?.Stop();
            btnNextState(false);

            // Cancel the background task and disable buttons immediately
            cts?.Cancel();

            if (workerTask != null)
            {
                var timeoutTask = Task.Delay(3000);
                var completed = await Task.WhenAny(workerTask, timeoutTask);
                if (completed == timeoutTask)
                {
                    KillApp();
                    return;
                }
            }
            // Task completed gracefully
            progressTimer?.Stop();
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Ends the process at once, without the normal application shutdown.
        /// </summary>
        private void KillApp()
        {
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }
        /// <summary>
        /// Unchecking raises ChkAdvanced_Unchecked, so the window also falls back to the compact
        /// layout while a run is in progress.
        /// </summary>
        private void hideSettingsPane()
        {
            chkAdvanced.Dispatcher.Invoke(new Action(() =>
            {
                chkAdvanced.Visibility = Visibility.Hidden;
                chkAdvanced.IsChecked = false;
            }));
        }

        /// <summary>
        /// Returns true when the layout had to fill in settings the device lacked, or when reading
        /// failed. The caller then writes the complete set back so the device matches the pane.
        /// readFailed tells the two apart.
        /// </summary>
        private bool tryLoadCurrentSettings(out bool readFailed)
        {
            bool anyNew = false;
            readFailed = false;
            try
            {
                log("Loading settings...");
                // The raw region is cached before parsing, but only if TokenCodec accepts it, so
                // later writes can keep the unlock codes.
                byte[] settingsData = hbl.ReadSettings();
                cacheSettingsRegion(settingsData);
                // The pane's controls are updated on the UI thread. SuppressUserInteraction stays
                // raised while values are applied in code, and the finally lowers it even if
                // applying throws. Invoke is synchronous, so anyNew is final before the method
                // returns.
                this.Dispatcher.Invoke(() =>
                {
                    settingsLayoutGenerator.SuppressUserInteraction = true;
                    try
                    {
                        // Each name yielded is a setting the device data lacked and that was
                        // filled with its default, for example a setting added by newer firmware.
                        foreach (string name in settingsLayoutGenerator.SetValuesFromSettingsDataArray(settingsData))
                        {
                            log($"New setting \"{name}\" set to default value.");
                            anyNew = true;
                        }
                    }
                    finally
                    {
                        settingsLayoutGenerator.SuppressUserInteraction = false;
                    }
                });
            }
            catch (Exception ex)
            {
                // A failed read counts as "write back needed": the pane is reset to defaults so
                // the caller can write a complete, consistent set.
                anyNew = true;
                readFailed = true;
                log("Could not load settings from device into settings pane:\r\n" + ex.Message);
                MessageBox.Show("Failed to read the settings from the device.\nStored settings might be corrupt, please re-write the settings to the device.",
                    "Failed to read settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.Dispatcher.Invoke(() => settingsLayoutGenerator.SetDefaultValues());
            }
            // The advanced checkbox becomes available after both a successful and a failed read.
            chkAdvanced.Dispatcher.Invoke(new Action(() =>
            {
                chkAdvanced.Visibility = Visibility.Visible;
            }));
            return anyNew;
        }

        /// <summary>
        /// Must be called on the UI thread, because the continuation is scheduled on its
        /// synchronization context. Next and Tokens are disabled even when the guard returns early.
        /// The continuation runs however Program ends, and it also runs if the token was cancelled
        /// before Program started.
        /// </summary>
        private void StartTask()
        {
            btnNextState(false);
            // Prevent double-start
            if (workerTask != null && !workerTask.IsCompleted) return;

            cts = new CancellationTokenSource();
            workerTask = Task.Run(() => Program(cts.Token), cts.Token)
                .ContinueWith(t => OnTaskCompleted(), TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// workerTask is cleared first so the StartTask guard allows a new run. On restart the
        /// buttons stay disabled until the follow-up run finishes.
        /// </summary>
        private void OnTaskCompleted()
        {
            // Called on UI thread after task fully completes
            workerTask = null;
            if (restartTask)
            {
                restartTask = false;
                // The restarted run enables Next and Tokens itself when it completes.
                StartTask();
                return;
            }
            if (success)
            {
                setStatus("Done");
            }
            this.Dispatcher.Invoke(new Action(() => { btnNextState(true); }));
        }


        /// <summary>
        /// Callers return as soon as this is true; the progress bar is reset to 0, not
        /// indeterminate.
        /// </summary>
        private bool cancelAndLogIfNeeded(System.Threading.CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                setStatus("Programming canceled");
                setPBindeterminate(false);
                setPB(0);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The module runs a pre-2.0 bootloader. The new wire protocol does not exist on it,
        /// so the only way to proceed is to install the bootloader updater. The updater is a
        /// fixed image that ships inside the loader, so it never needs rebuilding.
        /// </summary>
        private bool UpdateBootloaderToV2(DeviceMonitor monitor, string fromVersion,
            System.Threading.CancellationToken token)
        {
            log($"Bootloader {fromVersion} is below v2.0 - updating the bootloader first.");
            setStatus("Updating bootloader...");

            BB.versioninfo blImage;
            try
            {
                // Without the updater image the method returns false, so Program ends without
                // setting restartTask.
                blImage = BB.GetVersioninfo(blHex);
            }
            catch (Exception)
            {
                log("Bootloader updater image is not embedded in this loader build.");
                setStatus("Bootloader update unavailable");
                return false;
            }

            setPBindeterminate(false);
            setPB(0);
            setStatus("Erasing Flash...");
            // The whole flash is erased before the updater is written, and the token is checked
            // after each long step.
            hbl.EraseFlash();
            if (cancelAndLogIfNeeded(token)) return false;

            setStatus("Flashing bootloader updater...");
            hbl.FlashHexFile(setPB, blHex);
            if (cancelAndLogIfNeeded(token)) return false;

            // Verifies the updater at 0x9D010200, the same start address Program uses for images
            // that are not V2.
            ushort crc = hbl.ReadCRC(0x9D010200u, blImage.crcSize);
            if (crc != blImage.crc)
            {
                log($"Updater verification failed (crc:{crc:X} expected:{blImage.crc:X}).");
                // On a CRC mismatch the flash is erased again before the update is reported as
                // failed.
                hbl.EraseFlash();
                setStatus("Bootloader update failed");
                return false;
            }

            log("Running bootloader updater (this takes a few seconds)...");
            setStatus("Installing bootloader 2.0...");
            setPBindeterminate(true);
            // After StartSelfTest the handle is closed. The module must first drop off (wait for
            // false) and then return (wait for true), each within 20 s.
            hbl.StartSelfTest();
            hbl.CloseDevice();

            if (!monitor.WaitForDeviceChange(false, token, 20000))
            {
                log("Timed out waiting for the module to reset after the updater.");
                setStatus("Bootloader update failed");
                return false;
            }
            if (cancelAndLogIfNeeded(token)) return false;

            log("Module reset, waiting for the new bootloader...");
            if (!monitor.WaitForDeviceChange(true, token, 20000))
            {
                log("The module did not re-enumerate after the bootloader update.");
                setStatus("Bootloader update failed");
                return false;
            }
            if (cancelAndLogIfNeeded(token)) return false;

            // Boot info is read again through the new enumeration; a null result or a major
            // version still below 2 counts as failure.
            var info = hbl.ReadBootInfo();
            if (info == null || info.Value.major < 2)
            {
                log("Bootloader update did not take - version is still below 2.0.");
                setStatus("Bootloader update failed");
                return false;
            }
            log($"Bootloader updated to {info.Value.major}.{info.Value.minor}.");
            // Progress is reset for the run that OnTaskCompleted starts next.
            setPBindeterminate(false);
            setPB(0);
            return true;
        }

        /// <summary>
        /// Background body of one update run. Each failure sets a status and returns with success
        /// still false, and any exception from a hardware call lands in the catch at the end. Steps
        /// must run in this order: device, bootloader version, app id, OTP, CRC and flash, self
        /// test with reconnect, then settings.
        /// </summary>
        private void Program(System.Threading.CancellationToken token)
        {
            try
            {
                bool bootloader_only = false;
                success = false;
                // The settings pane is hidden for the whole run; tryLoadCurrentSettings or the
                // auto-load branch shows it again.
                hideSettingsPane();
                // The monitor is built on hbl.GetDevice and answers the waits for the device to
                // appear or disappear.
                var monitor = new DeviceMonitor(hbl.GetDevice);
                progressValue = 0;
                if (cancelAndLogIfNeeded(token)) return;
                this.Dispatcher.Invoke(() => lblVersion.Text = vi.versionName + " - " + vi.version);

                setPBindeterminate(true);
                setStatus("Searching For Interface");
                // This first wait passes -1 as its timeout, while the later waits use fixed
                // millisecond limits; the token is passed to every wait.
                if (!monitor.WaitForDeviceChange(true, token, -1))
                {
                    log("Error on connect");
                    setPBindeterminate(false);
                    setPB(0);
                    setStatus("Connection failed");
                    return;
                }
                if (cancelAndLogIfNeeded(token)) return;

                log("Found SeltaVio");
                var bootInfo = hbl.ReadBootInfo();
                // Without boot info the run stops before anything is erased.
                if (bootInfo == null)
                {
                    setStatus("Error reading BL info");
                    return;
                }
                byte major = bootInfo.Value.major;
                byte minor = bootInfo.Value.minor;
                log($"Bootloader version {major}.{minor}");

                // The 2.0 protocol needs a 2.0 bootloader. If the module still runs a 1.x
                // bootloader, update the bootloader itself first: that image does know the
                // new protocol, and the application update can continue from there.
                if (major < 2)
                {
                    // After a successful bootloader update the run ends with success still false
                    // and restartTask set. OnTaskCompleted then starts Program again from the top,
                    // so boot info is re-read under the new bootloader.
                    if (!UpdateBootloaderToV2(monitor, $"{major}.{minor}", token)) return;
                    // Program is restarted from the top by OnTaskCompleted, not continued here.
                    restartTask = true;
                    return;
                }

                //Device Found
                HIDBootloader.AppVersionInfo vi_on_module = hbl.ReadVersionInfo();
                log($"App: \"{vi_on_module.AppName}\" (app id {vi_on_module.AppId:X4})");
                log($"Version: {vi_on_module.VersionYear:D2}.{vi_on_module.VersionWeekNr:D2}.{vi_on_module.VersionBuild:D2}");
                log("");
                // A module for another app id is rejected before any erase or write.
                if (vi_on_module.AppId != vi.appID)
                {
                    setStatus("APP id does not match");
                    log($"Module \"{vi_on_module.AppId:X4}\" this SW \"{vi.appID:X4}\"");
                    MessageBox.Show("This module is for a different software variant as this updater is!",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Uninitialised module detection
                byte[] OTP = hbl.ReadOTP();
                // The OTP block must be exactly 128 bytes; anything else aborts the run.
                if (OTP.Length != 128)
                {
                    setStatus("Error reading OTP");
                    return;
                }
                // Not always 0xFF on some modules for some reason, try is for all 0xFF instead
                if (OTP.All(b => b == 0xFF))
                {
                    setPBindeterminate(false);
                    setPB(0);
                    setStatus("Uninitialized module");
                    MessageBox.Show("This module is not initialized, please consult supplier!",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // V2 images start at HIDBootloader.AppImageBase and older ones at 0x9D010200; this
                // same address is used for the initial check and the later verification.
                uint app_start_address = vi.IsV2 ? HIDBootloader.AppImageBase : 0x9D010200u;
                //Check the app part
                setStatus("Verifying Firmware...");
                // A matching CRC skips erase and flash completely, for example when the same image
                // is already on the module, and the run goes straight to the self test.
                ushort crc = hbl.ReadCRC(app_start_address, vi.crcSize);
                if (crc != vi.crc)
                {//crcs not equal so update chip
                    setStatus("Erasing Flash...");
                    setPBindeterminate(false);
                    setPB(0);

                    // Start the timer
                    progressTimer.Start();

                    // EraseFlash blocks this thread while the timer fills the bar; the timer is
                    // stopped again afterwards.
                    hbl.EraseFlash();

                    // Stop the timer
                    progressTimer.Stop();
                    if (cancelAndLogIfNeeded(token)) return;
                    setPB(0);
                    System.Threading.Thread.Sleep(100);

                    // The image size declared to the module is exactly the span the CRC
                    // loop below covers, for both the plain and the crypto image.
                    if (vi.IsV2 && !hbl.CryptoBegin(vi, HIDBootloader.AppImageBase, vi.crcSize))
                    {
                        // A rejected image still leaves the flash erased again before the run is
                        // ended.
                        log("Bootloader rejected the firmware image (wrong key, format, or size).");
                        hbl.EraseFlash();
                        setStatus("Programming failed");
                        MessageBox.Show("Programming failed: the module rejected this firmware.",
                            "Programming failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    //flash part
                    setStatus("Flashing Firmware...");
                    // FlashHexFile reports its progress through setPB.
                    hbl.FlashHexFile(setPB, appHex);
                    if (cancelAndLogIfNeeded(token)) return;

                    //verify part
                    setStatus("Verifying Firmware...");
                    bool verified;
                    // V2 images pass or fail on the module's VerifyImage result; older images pass
                    // or fail on the CRC readback.
                    if (vi.IsV2)
                    {
                        // The module verified the image MAC as the image arrived;
                        // the CRC readback below is only informational for a crypto image.
                        verified = hbl.VerifyImage();
                        crc = hbl.ReadCRC(app_start_address, vi.crcSize);
                        if (verified && (crc != vi.crc))
                            log($"MAC verified but CRC differs (crc:{crc:X} expected:{vi.crc:X}).");
                    }
                    else
                    {
                        crc = hbl.ReadCRC(app_start_address, vi.crcSize);
                        verified = crc == vi.crc;
                    }

                    //flash failed, retry flash
                    if (!verified)
                    {
                        // The failed image is erased and the run ends; Next starts a complete new
                        // attempt.
                        log("Verification failed, please retry");
                        log("crc:" + crc.ToString("X") + " expected:" + vi.crc.ToString("X"));
                        hbl.EraseFlash();
                        setStatus("Programming failed");
                        MessageBox.Show("Programming failed. Please try again.",
                            "Programming failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {//crcs equal, no change
                    log("Firmware already up to date.");
                    setPB(100);
                }

                //actions after verify
                if (bootloader_only)
                {
                    setStatus("Updating Bootloader...");
                }
                else
                {
                    setStatus("Running Self Test...");
                }
                // The self test makes the module reset: it must disconnect within 5 s and
                // reconnect within 5 s, and the token is checked after each wait.
                hbl.StartSelfTest();
                hbl.CloseDevice();
                if (!monitor.WaitForDeviceChange(false, token, 5000))
                {
                    log("Error on disconnect");
                    setStatus("Programming failed");
                    return;
                }
                if (cancelAndLogIfNeeded(token)) return;
                log("Device disonnected, waiting for reconnect...");
                if (!monitor.WaitForDeviceChange(true, token, 5000))
                {
                    log("Error on re-connect");
                    setStatus("Programming failed");
                    return;
                }
                if (cancelAndLogIfNeeded(token)) return;
                log("Device reconnected");

                restartTask = bootloader_only;
                if (bootloader_only) return;
                hbl.ReadSelfTestResult();

                if (cancelAndLogIfNeeded(token)) return;

                log("Reading version info...");
                // Stored for writeSettingsToDevice, which refuses to write if the attached module
                // later reports different version info.
                programmedVI = hbl.ReadVersionInfo();
                log("\r\n ----- Succesfully Flashed SeltaVio -----");
                log($"App: \"{programmedVI.AppName}\" (app id {programmedVI.AppId:X4})");
                log($"Version: {programmedVI.VersionYear:D2}.{programmedVI.VersionWeekNr:D2}.{programmedVI.VersionBuild:D2}");
                log("");

                bool successfulWrite;

                // With a preloaded file the pane's values are written unconditionally. Otherwise
                // the module's settings are read into the pane and written back only if defaults
                // were filled in or the read failed.
                if (_autoLoadedBbset != null)
                {
                    log($"Writing auto-loaded settings ({_autoLoadedBbset}) to device...");
                    // writeSettingsToDevice reads the pane's controls, so it runs on the UI thread
                    // while this thread waits for its bool result.
                    successfulWrite = this.Dispatcher.Invoke(() => writeSettingsToDevice());
                    chkAdvanced.Dispatcher.Invoke(() => chkAdvanced.Visibility = Visibility.Visible);
                }
                else
                {
                    successfulWrite = true;

                    if (tryLoadCurrentSettings(out _))
                    {
                        successfulWrite = this.Dispatcher.Invoke(() => writeSettingsToDevice());
                    }
                }

                // A settings failure leaves success false even though the firmware itself was
                // flashed and verified.
                if (!successfulWrite)
                {
                    setPBindeterminate(false);
                    setPB(0);
                    setStatus("Failed to write settings");
                    MessageBox.Show($"Failed to write the settings to the device, device may behave unexpectedly.\n\n" +
                        $"Please try again, and contact support if this keeps happening.",
                        "Failed to write settings", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                success = true;
            }
            catch (Exception e)
            {
                // Any exception ends the run as a failure: the bar is reset, the timer is stopped
                // and success is cleared.
                log("Exception occured :");
                log(e.Message);
                setPBindeterminate(false);
                setPB(0);
                progressTimer?.Stop();
                setStatus("Programming failed");
                success = false;
            }
        }

        /// <summary>
        /// Only reachable while btnNextState(true) has subscribed it, that is after a run has
        /// finished.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            log("\r\n");
            StartTask();
        }

        /// <summary>
        /// The device read runs off the UI thread; tryLoadCurrentSettings marshals its own UI
        /// updates.
        /// </summary>
        private void Read_Click(object sender, RoutedEventArgs e)
        {
            Task.Run(() =>
            {
                tryLoadCurrentSettings(out bool readFailed);
                // A failed read has already shown its own warning.
                if (readFailed) return;
                this.Dispatcher.Invoke(new Action(() =>
                {
                    MessageBox.Show("Settings read from device.", "Read settings",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }));
            });
        }

        /// <summary>
        /// Runs on the UI thread, so the HID write blocks the window until it returns. The status
        /// is set to "Done" with a full bar first, and replaced by the failure state if the write
        /// fails.
        /// </summary>
        private void Write_Click(object sender, RoutedEventArgs e)
        {
            setPBindeterminate(false);
            setPB(100);
            setStatus("Done");
            if (writeSettingsToDevice())
            {
                setStatus("Done");
            }
            else
            {
                setPBindeterminate(false);
                setPB(0);
                setStatus("Failed to write settings");
                MessageBox.Show("Failed to write settings. See log for details.",
                    "Write settings failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The last valid region read from or written to the device; it stays null until the first
        /// valid read.
        /// </summary>
        private byte[] _settingsRegion = null;

        /// <summary>
        /// Keeps a copy of the device settings region, so the preserved area
        /// can be written back together with the settings data.
        /// </summary>
        private void cacheSettingsRegion(byte[] region)
        {
            // An invalid region leaves the previous cache untouched rather than clearing it.
            if (TokenCodec.IsValidRegion(region))
                _settingsRegion = region;
        }
        /// <summary>
        /// Builds the settings bytes from the pane and requires a present device that still reports
        /// programmedVI's version info. It re-reads the region so the latest unlock codes are kept,
        /// merges the two with BuildRegion, and writes the full region. Any exception is logged and
        /// turned into false.
        /// </summary>
        private bool writeSettingsToDevice()
        {
            log("\r\nWriting settings to the device...");
            try
            {
                byte[] settingsArray = settingsLayoutGenerator.CreateSettingsDataArrayFromValues();

                if (hbl.GetDevice())
                {
                    HIDBootloader.AppVersionInfo vi_on_module = hbl.ReadVersionInfo();
                    if (!HIDBootloader.CompareVI(programmedVI, vi_on_module))
                        throw new Exception("Interface changed.");

                    byte[] fullRegion;

                    // Unlock codes are kept in the region, between the settings data and
                    // the reserved areas. Salvage it before rewriting.
                    try { cacheSettingsRegion(hbl.ReadSettings()); }
                    catch (Exception ex) { log("Could not read the settings region before writing : " + ex.Message); }

                    if (_settingsRegion == null)
                    {
                        log("No settings region available, any stored unlock codes will be cleared.");
                    }

                    // Only the settings data goes to the top of the region. The unlock codes are
                    // written last and are never overwritten by a settings save: codes may be
                    // placed at any time, while settings are only written deliberately, and a
                    // blank code is the device contract for "no override".
                    if (_tokenScheme != null && _tokenScheme.Uses
                        && !TokenCodec.FitsBelowTokenArea(settingsArray.Length))
                    {
                        // This is only a warning: the write still goes ahead and overwrites the
                        // overlapping codes.
                        log($"WARNING : settings use {settingsArray.Length} bytes and overlap the unlock code area " +
                            $"(starts at {TokenCodec.TokenAreaOffset}). Stored codes will be lost.");
                    }
                    // With no cached region, BuildRegion gets null, which is the case the earlier
                    // log warns about.
                    fullRegion = TokenCodec.BuildRegion(settingsArray, _settingsRegion);

                    if (!hbl.WriteSettings(fullRegion))
                        throw new Exception("Write failure.");
                    // After a successful write, the written bytes become the cache, so the next
                    // save or token edit starts from them.
                    _settingsRegion = fullRegion;
                }
                else
                    throw new Exception("Interface not found.");
            }
            catch (Exception ex)
            {
                log($"Failed to write settings due to exception:\r\n - {ex.Message}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clicks less than 500 ms apart build up a count, for example five clicks 200 ms apart
        /// reach 5 and reveal the advanced checkbox. A 600 ms pause restarts the count at 1. At 7
        /// the count is reset and the status shows "Done" with a full bar.
        /// </summary>
        private void HiddenClickArea_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DateTime now = DateTime.Now;
            if ((now - lastClickTime).TotalMilliseconds > 500)
            {
                clickCount = 0;
            }

            lastClickTime = now;
            clickCount++;

            if (clickCount >= 5)
            {
                chkAdvanced.Visibility = Visibility.Visible;
            }

            if (clickCount >= 7)
            {
                clickCount = 0;
                setPBindeterminate(false);
                setPB(100);
                setStatus("Done");
            }
        }
    }
}
