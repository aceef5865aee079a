/*
 * Shows the codes stored in the module's settings region and lets the user add, remove, pause,
 * resume and load them from files, storing each change in the module at once. Region bytes are
 * parsed by TokenCodec into _slots, and _slots is mirrored row by row into _rows, which the list
 * view is bound to. Every edit follows the same order: take a Snapshot, change _slots, refresh the
 * rows, then call CommitToModule. That call writes the list into a copy of the cached region and,
 * on failure, re-reads the module or restores the snapshot. Module calls run on worker threads
 * with the token of _cts, which is cancelled when the window closes, and RunSafe discards the
 * cancellations this raises.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SelteTra
{
    /// <summary>
    /// The codes stored on the module.
    /// </summary>
    public partial class TokenWindow : Window
    {
        /// <summary>
        /// With a 200 ms poll, EnsureConnected checks the device about 150 times (30000 / 200)
        /// before it gives up.
        /// </summary>
        private const int ReconnectTimeoutMs = 30000;
        private const int ReconnectPollMs = 200;

        /// <summary>Brush for the "X of Y uses left" column : a normal entry, a nearly spent one
        /// and one with nothing left.</summary>
        private static readonly Brush UsesBrush = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
        /// <summary>
        /// RefreshRows picks this brush when exactly one use remains, and UsesGoneBrush when none
        /// remain.
        /// </summary>
        private static readonly Brush UsesLowBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x00));
        private static readonly Brush UsesGoneBrush = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x60));
        /// <summary>The State column, in the palette the rest of the window uses.</summary>
        private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0xB8, 0x6E));
        /// <summary>
        /// For a paused entry this brush replaces both the uses colour and the active colour,
        /// whatever the counter says.
        /// </summary>
        private static readonly Brush PausedBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));

        /// <summary>
        /// Every call on this object, including the GetDevice polling, is made inside Task.Run, so
        /// module access never blocks the UI thread.
        /// </summary>
        private readonly HIDBootloader _hbl;
        private readonly TokenScheme _scheme;
        /// <summary>
        /// Invoked only after a valid region has been read or a write has succeeded, with the array
        /// this window then caches.
        /// </summary>
        private readonly Action<byte[]>? _onRegionUpdated;
        /// <summary>
        /// One source for the window's whole life. Each module access copies its token before
        /// awaiting, and OnClosed cancels it and then disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// Cached image of the module's settings region. Slots are parsed from it, and writes go
        /// into a clone of it, so bytes outside the slots are kept. It is null until a valid region
        /// is known.
        /// </summary>
        private byte[]? _region;
        /// <summary>
        /// The editable list. Index i here is row i of _rows and listView.SelectedIndex, and
        /// SelectedSlot and the remove and pause handlers rely on that match.
        /// </summary>
        private readonly List<TokenSlot> _slots = new List<TokenSlot>();
        /// <summary>
        /// Rebuilt wholesale from _slots by RefreshRows; rows are never edited in place.
        /// </summary>
        private readonly ObservableCollection<TokenRow> _rows = new ObservableCollection<TokenRow>();
        /// <summary>
        /// Counter parsed from the module's extra data. It is null when none was parsed or after
        /// ClearCounters succeeds.
        /// </summary>
        private LicenseUsage? _usage;
        /// <summary>
        /// Last anchor-space image read, or null when that read threw.
        /// </summary>
        private byte[]? _otp;
        /// <summary>
        /// Serial as an upper-case hex string, or null when the module reported none.
        /// </summary>
        private string? _unitId;

        /// <param name="initialRegion">The region as the main window last read it, or null when it
        /// has never managed to.</param>
        /// <param name="onRegionUpdated">Called with the new region whenever it is read from or
        /// stored in the module.</param>
        public TokenWindow(HIDBootloader hbl, TokenScheme scheme, byte[]? initialRegion,
            Action<byte[]>? onRegionUpdated)
        {
            // InitializeComponent must run first, because the assignments below use listView and
            // the other named controls.
            InitializeComponent();
            _hbl = hbl;
            _scheme = scheme;
            _onRegionUpdated = onRegionUpdated;

            listView.ItemsSource = _rows;
            listView.SelectionChanged += (s, e) => UpdateDetailsButton();

            // A valid region passed in is shown at once, so the list appears before the module
            // read on Loaded finishes. Otherwise the empty list and its footer are shown.
            if (TokenCodec.IsValidRegion(initialRegion))
            {
                _region = initialRegion;
                LoadSlotsFromRegion();
            }
            else
            {
                RefreshRows();
            }

            // Refresh from the module itself.
            Loaded += async (s, e) => await RunSafe(ReadFromModule());
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling lets pending module accesses stop after their current await, and
            // SetStatus stops writing to the closed window.
            _cts.Cancel();
            _cts.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Replaces the whole list with what _region holds, so any unsaved in-memory change is
        /// dropped.
        /// </summary>
        private void LoadSlotsFromRegion()
        {
            _slots.Clear();
            _slots.AddRange(TokenCodec.ReadSlots(_region));
            RefreshRows();
        }

        /// <summary>The multi-vehicle license currently held, if any.</summary>
        private TokenSlot? LoadedLicense => _slots.FirstOrDefault(s => s.IsLicense);

        /// <summary>
        /// Slot numbers are shown 1-based. With no scheme, the function falls back to its hex id,
        /// so id 0x1A shows as "0x001A".
        /// </summary>
        private void RefreshRows()
        {
            _rows.Clear();
            for (int i = 0; i < _slots.Count; i++)
            {
                TokenSlot s = _slots[i];

                // Only the license the module's counter belongs to carries usage.
                string usesText = string.Empty;
                Brush usesColor = UsesBrush;
                if (s.IsLicense)
                {
                    // Example: a counter matching this license with Remaining 1 and Total 5 shows
                    // "1 of 5" in UsesLowBrush. With Remaining 0 it shows UsesGoneBrush.
                    if (_usage != null && _usage.Matches(s))
                    {
                        usesText = $"{_usage.Remaining} of {_usage.Total}";
                        usesColor = _usage.Remaining == 0 ? UsesGoneBrush
                            : (_usage.Remaining == 1 ? UsesLowBrush : UsesBrush);
                    }
                    else
                    {
                        // Counter still empty - every use is left.
                        usesText = $"{s.LicenseUses} of {s.LicenseUses}";
                    }
                }

                // Rows are added in _slots order, which keeps the index match between the two
                // lists.
                _rows.Add(new TokenRow
                {
                    Slot = i + 1,
                    Function = _scheme != null ? _scheme.NameFor(s.FunctionId) : $"0x{s.FunctionId:X4}",
                    Context = s.Context,
                    Uses = usesText,
                    UsesBrush = s.IsPaused ? PausedBrush : usesColor,
                    State = s.IsPaused ? "Paused" : "Active",
                    StateBrush = s.IsPaused ? PausedBrush : ActiveBrush,
                    // Eight fixed bullets, whatever the code's length.
                    CodeMask = new string('•', 8),
                });
            }

            // The footer and the selection-dependent buttons are recomputed on every rebuild, so
            // they always follow the current list.
            lblSlots.Text = BuildFooter();
            UpdateDetailsButton();
        }

        /// <summary>
        /// Example: with 3 slots the footer starts "3 of N slots used.", where N is
        /// TokenCodec.MaxSlots.
        /// </summary>
        private string BuildFooter()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(_slots.Count == 0
                ? $"No codes in the module. It holds up to {TokenCodec.MaxSlots}."
                : $"{_slots.Count} of {TokenCodec.MaxSlots} slots used.");
            sb.Append(" Changes are stored in the module immediately.");

            // No license to carry the readout : still show what the module counts.
            if (_usage != null && LoadedLicense == null)
            {
                // Covers a counter left in the module after its license was removed from the list.
                sb.Append($"  Module still counts license {_usage.Block} : {_usage.Remaining} of {_usage.Total} left.");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only btnDetails and btnPause depend on the selection here.
        /// </summary>
        private void UpdateDetailsButton()
        {
            TokenSlot? selected = SelectedSlot();
            // Details for a selected license, or for the module's counter when no license is held.
            btnDetails.IsEnabled = (selected != null && selected.IsLicense)
                || (selected == null && _usage != null && LoadedLicense == null);

            // Pausing does not touch the counters : the remaining uses stay where they are. Pause
            // stays off while a module access has the other buttons off.
            btnPause.IsEnabled = selected != null && btnAdd.IsEnabled;
            // The same button toggles. A paused selection offers Resume, and any other case offers
            // Pause.
            btnPause.Content = selected != null && selected.IsPaused ? "Resume" : "Pause";
        }


        /// <summary>
        /// Returns null for no selection (-1) and for an index beyond _slots, which can happen
        /// while the rows are being rebuilt.
        /// </summary>
        private TokenSlot? SelectedSlot()
        {
            int i = listView.SelectedIndex;
            return (i >= 0 && i < _slots.Count) ? _slots[i] : null;
        }

        /// <summary>Adds a code. A code for the same target as an existing entry replaces
        /// that entry.</summary>
        private bool MergeSlot(TokenSlot slot, out string? message)
        {
            // Replacement is checked first, so a code for a target already present never trips the
            // one-license or capacity rule. It changes _slots but neither refreshes nor commits;
            // callers do that. A plain add returns a null message, and callers supply their own
            // text.
            int existing = _slots.FindIndex(s => s.SameTarget(slot));
            if (existing >= 0)
            {
                bool unchanged = string.Equals(_slots[existing].Code, slot.Code, StringComparison.Ordinal);
                _slots[existing] = slot;
                message = unchanged ? $"Slot {existing + 1} already held this code."
                    : $"Slot {existing + 1} replaced with the new code.";
                return true;
            }

            // Only one multi-vehicle license can be loaded at a time.
            if (TokenCodec.IsSecondLicense(_slots, slot))
            {
                message = $"This module already holds license {LoadedLicense!.Context}. Only one multi-vehicle license "
                    + "can be loaded at a time - remove that one first.";
                return false;
            }

            // Checked after the license rule, so a second license gets the license message even
            // when the list is also full.
            if (_slots.Count >= TokenCodec.MaxSlots)
            {
                message = $"The module holds at most {TokenCodec.MaxSlots} codes. Remove one first.";
                return false;
            }

            _slots.Add(slot);
            message = null;
            return true;
        }

        /// <summary>
        /// Copies the list only; the TokenSlot objects are shared with _slots.
        /// </summary>
        private List<TokenSlot> Snapshot() => new List<TokenSlot>(_slots);

        /// <summary>
        /// Puts back a list taken by Snapshot and redraws; the module is not touched.
        /// </summary>
        private void Restore(List<TokenSlot> snapshot)
        {
            _slots.Clear();
            _slots.AddRange(snapshot);
            RefreshRows();
        }

        // Connection handling

        /// <summary>
        /// Blocks until the module is reachable, polling for up to ReconnectTimeoutMs.
        /// Only ever called off the UI thread.
        /// </summary>
        private bool EnsureConnected(CancellationToken token)
        {
            // Fast path: when the device is already reachable, nothing is shown and no wait
            // happens.
            if (_hbl.GetDevice())
            {
                return true;
            }

            SetStatus("Module not connected - waiting to reconnect...");
            // Thread.Sleep below blocks the calling thread, which is why callers reach this method
            // through Task.Run. It returns false on cancellation as well as on timeout.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(ReconnectTimeoutMs);
            while (!token.IsCancellationRequested && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(ReconnectPollMs);
                if (_hbl.GetDevice())
                {
                    return true;
                }
            }

            return false;
        }

        private void SetStatus(string text)
        {
            // Once the window has closed, status updates are dropped rather than marshalled to a
            // window that is gone.
            if (_cts.IsCancellationRequested)
            {
                return;
            }

            try
            {
                // Dispatcher.Invoke runs the assignment on the UI thread, so this method can be
                // called from worker threads such as the one running EnsureConnected.
                lblStatus.Dispatcher.Invoke(() => lblStatus.Text = text);
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Off during every module access so that no second edit can start mid-write.
        /// </summary>
        private void SetButtons(bool enabled)
        {
            btnAdd.IsEnabled = enabled;
            btnLoad.IsEnabled = enabled;
            btnRemove.IsEnabled = enabled;
            if (enabled)
            {
                // This must come after btnAdd is set, because UpdateDetailsButton reads
                // btnAdd.IsEnabled to decide whether Pause may be on.
                UpdateDetailsButton();
            }
            else
            {
                btnDetails.IsEnabled = false;
                btnPause.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs a module access, discarding the cancellations it raises when the window is closed
        /// mid-access.
        /// </summary>
        private async Task RunSafe(Task work)
        {
            // Other exceptions still reach the caller; only cancellation is swallowed.
            try
            {
                await work;
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// A cancelled access reports false, so callers treat a closed window as "not stored" and
        /// skip their follow-up steps.
        /// </summary>
        private async Task<bool> RunSafe(Task<bool> work)
        {
            try
            {
                return await work;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fills the window with what the module already holds and picks up the usage counter.
        /// </summary>
        private async Task<bool> ReadFromModule()
        {
            // The reads below run in a fixed order: region, serial, usage counter, anchor space.
            // The slots are parsed last, once _usage is known, so the first redraw shows the right
            // uses.
            SetButtons(false);
            SetStatus("Reading codes from the module...");

            byte[]? raw = await ReadRegion();
            // On a failed region read the buttons come back on and the old list stays as it was;
            // ReadRegion has already set the status.
            if (raw == null) { SetButtons(true); return false; }

            // The region is cached and reported before the other reads, so it is kept even if a
            // later read fails.
            _region = raw;
            _onRegionUpdated?.Invoke(raw);

            await ReadUnitId();
            // Closing the window disposes _cts, which the next read takes its token from.
            if (_cts.IsCancellationRequested) { return false; }
            // Without the counter the uses and the delete's counter clearing are unknown, so the
            // buttons stay off.
            if (!await ReadUsage()) { return false; }
            // A failed anchor read only changes its label and does not stop the load.
            await ReadAnchorSpace();

            // Slots are reloaded from the freshly read region, which drops any in-memory list that
            // differed from the module.
            LoadSlotsFromRegion();
            SetStatus(_slots.Count == 0
                ? "No codes stored in the module."
                : $"{_slots.Count} code(s) in the module.");
            SetButtons(true);
            return true;
        }

        /// <summary>Reads the code region from the module, or returns null when the module is
        /// not reachable or the region read back is not valid.</summary>
        private async Task<byte[]?> ReadRegion()
        {
            // The token is copied before any await, so a later close cannot change which token
            // this access uses.
            CancellationToken token = _cts.Token;
            bool connected = await Task.Run(() => EnsureConnected(token), token);
            // Checked after each await, because the window may have closed while the worker thread
            // ran.
            if (token.IsCancellationRequested) { return null; }
            if (!connected)
            {
                SetStatus("Module not found - plug it in and reopen this window.");
                return null;
            }

            byte[]? region = null;
            string? error = null;
            await Task.Run(() =>
            {
                try
                {
                    region = _hbl.ReadSettings();
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            }, token);
            if (token.IsCancellationRequested) { return null; }

            // A null region fails this check too. Example: a read that threw shows the exception
            // text; a read that returned null with no error shows "got 0 bytes, expected" followed
            // by RegionSize.
            if (!TokenCodec.IsValidRegion(region))
            {
                SetStatus("Could not read the module : "
                    + (error ?? $"got {(region == null ? 0 : region.Length)} bytes, expected {TokenCodec.RegionSize}"));
                return null;
            }

            return region;
        }

        /// <summary>Reads the module serial and shows it, or shows that it is not available.</summary>
        private async Task ReadUnitId()
        {
            // A failed serial read is treated like a blank serial: the label says it is not
            // available and Copy is turned off.
            CancellationToken token = _cts.Token;
            byte[]? reserved = null;
            await Task.Run(() =>
            {
                try { reserved = _hbl.ReadReserved(); } catch (Exception) { reserved = null; }
            }, token);
            if (token.IsCancellationRequested) { return; }

            _unitId = FormatUnitId(reserved);
            lblUnitId.Dispatcher.Invoke(() =>
            {
                if (_unitId != null)
                {
                    lblUnitId.Text = _unitId;
                    lblUnitId.Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
                    btnCopyUnitId.IsEnabled = true;
                }
                else
                {
                    lblUnitId.Text = "not available - update the module firmware";
                    lblUnitId.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
                    btnCopyUnitId.IsEnabled = false;
                }
            });
        }

        /// <summary>A blank serial reads back as all zeroes or all ones - show neither as if it
        /// were an identity.</summary>
        private static string? FormatUnitId(byte[]? reserved)
        {
            // Only the first 16 bytes count. BitConverter gives pairs such as "0A-B1", and
            // removing the hyphens leaves a 32-character upper-case hex string.
            if (reserved == null || reserved.Length < 16) { return null; }
            byte[] part = reserved.Take(16).ToArray();
            if (part.All(b => b == 0x00) || part.All(b => b == 0xFF)) { return null; }
            return BitConverter.ToString(part).Replace("-", string.Empty);
        }

        /// <summary>Returns false when the counter could not be read, which is not the same as
        /// no counter.</summary>
        private async Task<bool> ReadUsage()
        {
            // An exception means the counter state is unknown, so false is returned. A successful
            // read that parses to nothing sets _usage to null and still returns true.
            CancellationToken token = _cts.Token;
            byte[]? xtra = null;
            string? error = null;
            await Task.Run(() =>
            {
                try { xtra = _hbl.ReadExtraData(); } catch (Exception e) { error = e.Message; }
            }, token);
            if (token.IsCancellationRequested) { return false; }
            if (error != null)
            {
                SetStatus("Could not read the license counter : " + error + " - reopen this window.");
                return false;
            }

            _usage = LicenseUsage.TryParse(xtra);
            return true;
        }

        /// <summary>Reads the module's anchor space and shows how much of it is left.</summary>
        private async Task ReadAnchorSpace()
        {
            // The colour tests run in order: an unusable image first, then an exhausted one, then
            // two or fewer free slots, else the normal colour.
            CancellationToken token = _cts.Token;
            byte[]? otp = null;
            await Task.Run(() =>
            {
                try { otp = _hbl.ReadOTP(); } catch (Exception) { otp = null; }
            }, token);
            if (token.IsCancellationRequested) { return; }

            _otp = otp;
            lblAnchors.Dispatcher.Invoke(() =>
            {
                lblAnchors.Text = OtpAnchors.Describe(otp);
                Color color;
                if (!OtpAnchors.IsUsable(otp)) { color = Color.FromRgb(0x88, 0x88, 0x88); }
                else if (OtpAnchors.IsExhausted(otp)) { color = Color.FromRgb(0xE0, 0x6C, 0x60); }
                else if (OtpAnchors.FreeSlots(otp) <= 2) { color = Color.FromRgb(0xE0, 0xB0, 0x50); }
                else { color = Color.FromRgb(0xCC, 0xCC, 0xCC); }
                lblAnchors.Foreground = new SolidColorBrush(color);
            });
        }

        // Module access

        /// <summary>
        /// Writes the current slot list into the module.
        /// </summary>
        /// <returns>True when the module now holds exactly this list. On failure the list is
        /// rolled back to what the module actually contains, so the display never disagrees with
        /// the module.</returns>
        private async Task<bool> CommitToModule(string what, List<TokenSlot> snapshot)
        {
            // The buttons stay off from here to every return path except the ones taken on
            // cancellation.
            SetButtons(false);
            SetStatus("Storing in the module...");

            // Write over the module's own image, so whatever else it holds is written straight back.
            if (!TokenCodec.IsValidRegion(_region))
            {
                // ReadRegion sets its own status on failure. The pending edit is undone through
                // the snapshot because there is no image to write into.
                byte[]? fresh = await ReadRegion();
                if (fresh == null)
                {
                    Restore(snapshot);
                    SetButtons(true);
                    MessageBox.Show("The module could not be read, so nothing was changed.\n\n"
                        + "Check the connection and try again.", "Not stored", MessageBoxButton.OK,
                        MessageBoxImage.Exclamation);
                    return false;
                }

                _region = fresh;
            }

            CancellationToken token = _cts.Token;
            // Connection is checked again just before the write, even when the region was already
            // cached.
            bool connected = await Task.Run(() => EnsureConnected(token), token);
            if (token.IsCancellationRequested) { return false; }
            if (!connected)
            {
                Restore(snapshot);
                SetButtons(true);
                SetStatus("Module not found - nothing was changed.");
                MessageBox.Show("The module is not connected, so nothing was changed.", "Not stored",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // A copy going out, not the buffer : a failed write must not leave the cached image
            // describing codes that are not in the module.
            byte[] region = (byte[])_region!.Clone();
            // The slots are written only into the clone; _region keeps the last image the module
            // confirmed.
            TokenCodec.WriteSlots(region, _slots);

            bool written = false;
            string? error = null;
            await Task.Run(() =>
            {
                try
                {
                    written = _hbl.WriteSettings(region);
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
            }, token);
            if (token.IsCancellationRequested) { return false; }

            // This covers both a WriteSettings that returned false and one that threw, since
            // written stays false when it throws.
            if (!written)
            {
                SetStatus("Storing failed" + (error != null ? " : " + error : "."));
                MessageBox.Show("Failed to store the codes in the module.\n\n"
                    + "Please try again, and contact support if this keeps happening.",
                    "Not stored", MessageBoxButton.OK, MessageBoxImage.Error);
                // The module may hold part of the write - put the view back in line with what it says.
                if (!await ReadFromModule()) { Restore(snapshot); }
                return false;
            }

            // The new image is adopted and reported only after the module accepted it.
            _region = region;
            _onRegionUpdated?.Invoke(region);
            RefreshRows();
            SetStatus($"{what} - stored in the module.");
            SetButtons(true);
            return true;
        }

        /// <summary>
        /// Async void because this is an event handler; the module work goes through RunSafe, so a
        /// close during the write ends quietly.
        /// </summary>
        private async void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            TokenAddWindow addWindow = new TokenAddWindow(_scheme) { Owner = this };
            if (addWindow.ShowDialog() != true || addWindow.Result == null) { return; }

            TokenSlot slot = addWindow.Result;
            // Taken before the old license is removed, so a refusal or a failed commit brings that
            // license back.
            List<TokenSlot> snapshot = Snapshot();

            // Only one multi-vehicle license can be loaded : a new one takes the loaded one's
            // place, after confirmation.
            if (slot.IsLicense)
            {
                TokenSlot? loaded = LoadedLicense;
                if (loaded != null && !loaded.SameTarget(slot))
                {
                    if (MessageBox.Show($"This module already holds license {loaded.Context}.\n\n"
                            + "Only one multi-vehicle license can be loaded at a time - the module refuses them all "
                            + $"otherwise.\n\nReplace it with {slot.Context}?",
                            "Replace license", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                        != MessageBoxResult.Yes)
                    {
                        return;
                    }

                    // The old license is removed before MergeSlot, so its one-license check no
                    // longer refuses the new one.
                    _slots.Remove(loaded);
                }
            }

            string? note;
            if (!MergeSlot(slot, out note))
            {
                Restore(snapshot);
                MessageBox.Show(note, "Not added", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            RefreshRows();
            // When MergeSlot reports a replacement, its message becomes the status text; otherwise
            // the text depends on whether a license or a plain code was added.
            await RunSafe(CommitToModule(note ?? (slot.IsLicense ? "License loaded" : "Code added"), snapshot));
        }

        /// <summary>
        /// Deletes the selected slot. For the license the counter belongs to, it also clears the
        /// module's counters, but only after the removal is stored.
        /// </summary>
        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            int idx = listView.SelectedIndex;
            if (idx < 0 || idx >= _slots.Count)
            {
                SetStatus("Select a code to remove.");
                return;
            }

            TokenSlot slot = _slots[idx];
            string fn = _scheme != null ? _scheme.NameFor(slot.FunctionId) : $"0x{slot.FunctionId:X4}";

            // The module's counters are only wiped when they belong to this license.
            bool wipeCounters = slot.IsLicense && _usage != null && _usage.Matches(slot);

            string message = $"Delete the code for {fn} / {slot.Context} from the module?";
            bool clearsHistory = slot.IsLicense;
            MessageBoxImage icon = MessageBoxImage.Question;
            if (clearsHistory)
            {
                icon = MessageBoxImage.Warning;
                message += "\n\nThis erases the license and its history from the module.";
                // Example: a counter at 2 of 5 adds a warning that 2 of 5 vehicles are still
                // unused.
                if (wipeCounters && _usage!.Remaining > 0)
                {
                    message += $"\n\nWARNING: {_usage.Remaining} of {_usage.Total} vehicle(s) are still unused. "
                        + "They are lost for good - re-entering the same code will NOT bring them back.";
                }
                else
                {
                    message += "\n\nThe vehicles already coded stay coded. Re-entering the same code will NOT give any uses back.";
                }
                message += "\n\nTo free the license temporarily for a single-vehicle code, use Pause instead.";
            }

            if (MessageBox.Show(message, "Delete code",
                MessageBoxButton.YesNo, icon) != MessageBoxResult.Yes)
            {
                return;
            }

            // The snapshot is taken only after confirmation, so a cancelled dialog changes
            // nothing.
            List<TokenSlot> snapshot = Snapshot();
            _slots.RemoveAt(idx);
            RefreshRows();
            if (!await RunSafe(CommitToModule("Code deleted", snapshot)))
            {
                return;
            }

            // Only once the module has confirmed the removal.
            if (wipeCounters)
            {
                // A failed commit returns above, so the counters are never cleared for a license
                // the module still holds.
                await ClearCounters();
            }
        }

        /// <summary>
        /// Clears the module's extra data on a worker thread. A throw counts as not cleared.
        /// </summary>
        private async Task ClearCounters()
        {
            CancellationToken token = _cts.Token;
            bool cleared = false;
            await Task.Run(() =>
            {
                try { cleared = _hbl.ClearExtraData(); } catch (Exception) { cleared = false; }
            }, token);
            if (token.IsCancellationRequested) { return; }

            if (!cleared)
            {
                SetStatus("Code deleted, but the module's license counters could not be cleared.");
                return;
            }

            // Dropping _usage makes the footer and the Details button stop referring to the
            // cleared counter.
            _usage = null;
            RefreshRows();
            SetStatus("Code deleted and the license counters cleared.");
        }

        /// <summary>
        /// Switches the selected slot between paused and active and stores the change. A failed
        /// commit leaves its own status and returns early.
        /// </summary>
        private async void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            int idx = listView.SelectedIndex;
            if (idx < 0 || idx >= _slots.Count)
            {
                SetStatus("Select a code to pause or resume.");
                return;
            }

            TokenSlot slot = _slots[idx];
            bool resuming = slot.IsPaused;
            List<TokenSlot> snapshot = Snapshot();
            // The toggled slot replaces the old one at the same index, and the snapshot still
            // holds the original.
            _slots[idx] = slot.WithPaused(!resuming);
            RefreshRows();

            if (!await RunSafe(CommitToModule(resuming ? "Code resumed" : "Code paused", snapshot)))
            {
                return;
            }

            SetStatus(resuming
                ? "Code resumed - the module uses it again."
                : "Code paused - it stays stored, the module ignores it. Any remaining uses are kept.");
        }

        /// <summary>
        /// With nothing selected, this falls back to the loaded license. If there is none,
        /// ShowUsage opens the counter-only view when a counter exists.
        /// </summary>
        private void BtnDetails_Click(object sender, RoutedEventArgs e)
        {
            ShowUsage(SelectedSlot() ?? LoadedLicense);
        }

        /// <summary>
        /// A double-click on anything other than a license does nothing.
        /// </summary>
        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TokenSlot? selected = SelectedSlot();
            if (selected != null && selected.IsLicense) { ShowUsage(selected); }
        }

        /// <summary>
        /// Shows the usage readout for a license, or the module's counter when no license is held.
        /// </summary>
        private void ShowUsage(TokenSlot? license)
        {
            // Only licenses have a readout.
            if (license != null && !license.IsLicense) { return; }

            if (license == null && _usage == null)
            {
                SetStatus("Select a multi-vehicle license to see its usage.");
                return;
            }

            // Opened with a null license only when _usage is known, which is the counter-only
            // case.
            new LicenseDetailsWindow(license, _usage, _scheme) { Owner = this }.ShowDialog();
        }

        private void BtnCopyUnitId_Click(object sender, RoutedEventArgs e)
        {
            // Nothing to copy when FormatUnitId found no serial.
            if (string.IsNullOrEmpty(_unitId)) { return; }
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so failures are shown instead of thrown.
                Clipboard.SetText(_unitId);
                SetStatus("Module serial copied.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not copy to the clipboard : " + ex.Message, "Copy",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            // The dialog opens in the user's Downloads folder and falls back to Documents when
            // that folder does not exist.
            string downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(downloads))
            {
                downloads = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select token file(s)",
                Filter = "SeltaVio token list (*.bbtok)|*.bbtok|SeltaVio token JSON (*.bbtokj)|*.bbtokj|All files (*.*)|*.*",
                Multiselect = true,
                InitialDirectory = downloads,
            };

            if (dialog.ShowDialog() != true) { return; }

            // One format, taken from the chosen filter, is applied to every selected file
            // regardless of its extension.
            TokenFileFormat format = TokenFile.FormatFromFilterIndex(dialog.FilterIndex);
            List<TokenSlot> snapshot = Snapshot();
            StringBuilder report = new StringBuilder();
            int addedCount = 0;

            // A file that cannot be read is reported and skipped. Its accepted slots are merged
            // one by one, so a later entry for the same target replaces an earlier one, even
            // across files.
            foreach (string file in dialog.FileNames)
            {
                string fileName = Path.GetFileName(file);
                TokenImportResult result;
                try
                {
                    result = TokenFile.Load(file, format, name => _scheme?.IdFor(name));
                }
                catch (Exception ex)
                {
                    report.AppendLine($"{fileName}: could not be read - {ex.Message}");
                    report.AppendLine();
                    continue;
                }

                List<string> notAdded = new List<string>();
                foreach (TokenSlot slot in result.Accepted)
                {
                    string? note;
                    if (MergeSlot(slot, out note))
                    {
                        // Replacements count as added too. A zero count therefore means _slots was
                        // not changed.
                        addedCount++;
                    }
                    else
                    {
                        notAdded.Add($"{TokenCodec.FormatEntry(slot)}: {note}");
                    }
                }

                report.AppendLine(result.Summary(fileName));
                if (notAdded.Count > 0)
                {
                    report.AppendLine("Not added:");
                    foreach (string line in notAdded) { report.AppendLine("  - " + line); }
                    report.AppendLine();
                }
            }

            // The merged list is shown before the single write that covers every file.
            RefreshRows();

            if (addedCount > 0)
            {
                // One commit stores every file's merged codes; on failure the whole load is undone
                // together.
                await RunSafe(CommitToModule($"{addedCount} code(s) loaded", snapshot));
            }
            else
            {
                SetStatus("No codes loaded.");
            }

            // The report is shown after the write attempt, with a warning icon when nothing was
            // added.
            MessageBox.Show(report.ToString().TrimEnd(), "Load token file",
                MessageBoxButton.OK,
                addedCount > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }

    // View model for a ListView row; public properties for WPF binding
    class TokenRow
    {
        /// <summary>
        /// Slot is the 1-based number shown. The properties raise no change notifications, so rows
        /// are replaced rather than edited.
        /// </summary>
        public int Slot { get; set; }
        public string Function { get; set; }
        public string Context { get; set; }
        public string Uses { get; set; }
        public Brush UsesBrush { get; set; }
        public string State { get; set; }
        public Brush StateBrush { get; set; }
        public string CodeMask { get; set; }
    }
}
