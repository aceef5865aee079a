/*
 * Builds a WPF settings form from a list of option groups, converts the form's values to and from
 * a flat array of 16-bit words, and reads and writes that array in header-prefixed settings files.
 * GenerateLayout creates one control per option through CreateControl, records it by option name
 * in _controls, and wires change handlers for dependencies, notices and the OnUserChanged
 * callback. A dependency only works when its target is already registered, so it can only refer to
 * an option laid out earlier. SetControlValue and GetControlValue are the conversion points
 * between a uint and each control kind, used for defaults, file loading and saving. Text boxes
 * validate on lost focus into _invalidControls, which UpdateButtonStates uses to block the
 * registered write and save buttons; ValidateAllControls repeats those checks after values are set
 * in code, because no focus change happens then.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;


public class DynamicLayoutGenerator
{
    /// <summary>
    /// Set during programmatic loads. ShowNotice returns early while it is true, so loading a file
    /// or defaults pops up no notice boxes. It does not stop OnUserChanged, which still fires for
    /// every wired control change.
    /// </summary>
    public bool SuppressUserInteraction { get; set; } = false;
    /// <summary>
    /// Invoked with no arguments on any checkbox, text box, combo box or slider change wired by
    /// GenerateLayout; when null, no callback runs.
    /// </summary>
    public Action OnUserChanged { get; set; } = null;

    /// <summary>
    /// Maps option name to its created control, which is the Grid for slider and bit-offset types.
    /// An option with the same name as an earlier one overwrites its entry, and reserved options
    /// are never added because CreateControl returns null for them.
    /// </summary>
    private Dictionary<string, FrameworkElement> _controls = new Dictionary<string, FrameworkElement>();
    /// <summary>
    /// Kept only for WriteSettings, which calls it directly.
    /// </summary>
    private Action<object, RoutedEventArgs> _writeClickHandler; // Store the handler
    private StackPanel _settingsPanel;
    private List<Group> _groups; // Store settingsGroups
    /// <summary>
    /// Written into word 1 of every saved array, and compared against word 1 of loaded arrays and
    /// of peeked files.
    /// </summary>
    private ushort _appID; // Store appID for dependency evaluation
    /// <summary>
    /// Holds each control whose dependency target was registered, together with its raw expression,
    /// so EvaluateAllDependencies can reapply the current target values without waiting for a
    /// change event.
    /// </summary>
    private List<(FrameworkElement Control, string Dependency)> _pendingDependencies = new List<(FrameworkElement, string)>();
    private Button _writeButton;
    private Button _saveButton;
    /// <summary>
    /// Keys of text boxes that currently fail validation: the option name, or the option name plus
    /// _byte or _bit for the two bit-offset boxes. Any entry blocks the write and save buttons.
    /// </summary>
    private HashSet<string> _invalidControls = new HashSet<string>();
    /// <summary>
    /// Makes ShowNotice display at most one message box per instance, whichever notice triggers
    /// first.
    /// </summary>
    private bool _noticeShownThisSession = false;

    public DynamicLayoutGenerator(Action<object, RoutedEventArgs> writeClickHandler)
    {
        _writeClickHandler = writeClickHandler; // Store the handler
    }

    /// <summary>
    /// Rebuilds the panel contents from groups and must run before any other member that walks
    /// _groups or _controls. Groups and options are processed in list order, and that order decides
    /// which dependency targets already exist when ApplyDependency runs.
    /// </summary>
    public void GenerateLayout(StackPanel settingsPanel, List<Group> groups, ushort appID, List<Notice> notices)
    {
        // Store panel and groups
        _settingsPanel = settingsPanel;
        _groups = groups;
        // Only the old visuals are cleared here. _controls and _pendingDependencies keep entries
        // from any earlier call, and same-named options replace their old entries in _controls.
        _settingsPanel.Children.Clear();
        _appID = appID; // Save AppID for dependency evaluation

        foreach (var group in groups)
        {
            // Create a container for each group
            var groupBox = new GroupBox
            {
                Header = group.Name,
                Margin = new Thickness(5),
                Foreground = Brushes.White,
                BorderBrush = Brushes.Gray,
                Background = Brushes.Transparent
            };

            var groupStackPanel = new StackPanel
            {
                Margin = new Thickness(10)
            };

            // Check for dependency and attach to the group
            if (!string.IsNullOrEmpty(group.Dependency))
            {
                // A group's dependency is attached to the GroupBox before any of its own options
                // are registered, so its target must come from an earlier group. Disabling the
                // GroupBox also disables every control inside it, because WPF passes IsEnabled
                // down to children.
                ApplyDependency(groupBox, group.Dependency);
            }

            foreach (var option in group.Options)
            {
                // Two equal star columns give the label and the control half the row width each.
                var optionGrid = new Grid();
                optionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                optionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Help text stores line breaks as a backslash followed by n. These are turned into
                // real newlines for both the label and control tooltips.
                var label = new Label
                {
                    Content = option.DisplayName,
                    ToolTip = option.HelpText.Replace("\\n", Environment.NewLine),
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 5, 10, 5)
                };
                Grid.SetColumn(label, 0);
                optionGrid.Children.Add(label);

                // CreateControl returns null for reserved options, which leaves only the label in
                // the row and no entry in _controls.
                var control = CreateControl(option);
                if (control != null)
                {
                    control.HorizontalAlignment = HorizontalAlignment.Stretch;
                    Grid.SetColumn(control, 1);
                    control.ToolTip = option.HelpText.Replace("\\n", Environment.NewLine);
                    optionGrid.Children.Add(control);

                    // Registered before this option's own dependency is applied, so any option
                    // laid out later can name this one as its target.
                    _controls[option.Name] = control;

                    // Check for dependency
                    if (!string.IsNullOrEmpty(option.Dependency))
                    {
                        ApplyDependency(control, option.Dependency);
                    }

                    // NoticeChange fires on any change. NoticeEnable passes onlyOnEnable, so a
                    // checkbox triggers it only when checked; for the other control kinds both
                    // behave the same.
                    if (option.NoticeChange != null)
                    {
                        ApplyNotice(control, option.NoticeChange, false, notices);
                    }

                    if (option.NoticeEnable != null)
                    {
                        ApplyNotice(control, option.NoticeEnable, true, notices);
                    }

                    ApplyUserChangedCallback(control);
                }

                groupStackPanel.Children.Add(optionGrid);
            }

            groupBox.Content = groupStackPanel;
            _settingsPanel.Children.Add(groupBox);
        }

        // Evaluate dependencies for all registered controls
        EvaluateAllDependencies();
    }


    /// <summary>
    /// Builds the editing control for one option from its lowercase Type. Every checkbox, text box,
    /// combo box and slider carries the option name in Tag, and SetControlValue, GetControlValue
    /// and the combo-box dependency code use it to look the option up again. An unknown type
    /// throws, which stops GenerateLayout part way through the groups.
    /// </summary>
    private FrameworkElement CreateControl(Option option)
    {
        switch (option.Type.ToLower())
        {
            case "bool":
                // Checked only when DefaultValue is exactly 1; any other value, such as 2, shows
                // unchecked.
                return new CheckBox
                {
                    IsChecked = option.DefaultValue == 1,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

            // Decimal 16-bit entry, checked against its range only when focus leaves.
            case "uint16":
                var uint16Box = new TextBox
                {
                    Text = option.DefaultValue.ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

                // Attach the select-all handlers
                SelectAllOnFocus(uint16Box);

                // Restrict input to numeric values
                uint16Box.PreviewTextInput += (s, e) =>
                {
                    // Rejects any typed text that is not all digits. TryParse on lost focus is
                    // still what decides whether the whole text is a valid number.
                    e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
                };

                // Validate on lost focus
                uint16Box.LostFocus += (s, e) =>
                {
                    // TryParse fails for empty text and for anything above 65535, so such text is
                    // invalid before Min and Max are checked. Example with Min 10 and Max 100: 5
                    // and 150 are invalid, 70 is valid.
                    bool isValid = ushort.TryParse(uint16Box.Text, out ushort uint16Value);

                    // Check Min/Max independently
                    if (isValid)
                    {
                        if (option.MinValue.HasValue && uint16Value < option.MinValue.Value)
                            isValid = false;

                        if (option.MaxValue.HasValue && uint16Value > option.MaxValue.Value)
                            isValid = false;
                    }

                    // The message is built even when the value is valid, because
                    // SetValidationState only shows it on failure. A missing bound appears as 0 or
                    // 65535.
                    string errorMessage = $"Value out of range.\nMin: {option.MinValue ?? 0}\nMax: {option.MaxValue ?? ushort.MaxValue}";
                    SetValidationState(uint16Box, isValid, errorMessage, option);
                };


                return uint16Box;

            case "dropdown":
                // The initial selection uses option.Value, not DefaultValue. If no entry has that
                // value, FirstOrDefault yields a default pair whose Key is null, and the box
                // starts with nothing selected.
                var defaultKey = option.DropdownOptions.FirstOrDefault(o => o.Value == option.Value).Key;
                // The items are the display names; the numeric value is looked up from
                // DropdownOptions by name whenever it is needed.
                return new ComboBox
                {
                    ItemsSource = option.DropdownOptions.Keys,
                    SelectedItem = defaultKey,
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.Black,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

            // For slider types the slider is the Grid's first child. ApplyUserChangedCallback,
            // ApplyNotice and ApplyDependency find it through Children[0].
            case "uint16s":
            case "uint32s":
                var sliderGrid = new Grid
                {
                    ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
                };

                // Without bounds the range runs from 0 to the maximum of the 16- or 32-bit type.
                // Snapping to steps of 1 keeps the value a whole number.
                var slider = new Slider
                {
                    Minimum = option.MinValue ?? 0,
                    Maximum = option.MaxValue ?? (option.IsUInt32 ? uint.MaxValue : ushort.MaxValue),
                    Value = option.DefaultValue,
                    TickFrequency = 1, // Allow steps of 1
                    IsSnapToTickEnabled = true, // Snap to ticks
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

                var valueText = new TextBlock
                {
                    Text = slider.Value.ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.White,
                    Margin = new Thickness(10, 0, 0, 5)
                };

                slider.ValueChanged += (s, e) =>
                {
                    // The side label shows the value cast to uint, so it never shows a fraction.
                    valueText.Text = ((uint)slider.Value).ToString();
                };

                Grid.SetColumn(slider, 0);
                Grid.SetColumn(valueText, 1);

                sliderGrid.Children.Add(slider);
                sliderGrid.Children.Add(valueText);

                return sliderGrid;

            // Same as uint16, but parsed as a 32-bit value, so text up to 4294967295 passes
            // TryParse.
            case "uint32":
                var uint32Box = new TextBox
                {
                    Text = option.DefaultValue.ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

                // Attach the select-all handlers
                SelectAllOnFocus(uint32Box);

                // Restrict input to numeric values
                uint32Box.PreviewTextInput += (s, e) =>
                {
                    e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
                };

                // Validate on lost focus
                uint32Box.LostFocus += (s, e) =>
{
    // Example with Max 1000: 999 is valid, 1001 is invalid, and text above 4294967295 fails
    // parsing.
    bool isValid = uint.TryParse(uint32Box.Text, out uint uint32Value);

    // Check Min/Max independently
    if (isValid)
    {
        if (option.MinValue.HasValue && uint32Value < option.MinValue.Value)
            isValid = false;

        if (option.MaxValue.HasValue && uint32Value > option.MaxValue.Value)
            isValid = false;
    }

    string errorMessage;

    // Build the error message only once based on conditions
    if (!isValid)
    {
        errorMessage = $"Value out of range.\nMin: {option.MinValue ?? 0}\nMax: {option.MaxValue ?? UInt32.MaxValue}";
    }
    else
    {
        // If valid, errorMessage is not needed (just set a default or empty string)
        errorMessage = "";
    }

    SetValidationState(uint32Box, isValid, errorMessage, option);
};


                return uint32Box;

            case "uint32h":
                // Hex entry. The value is displayed with a 0x prefix and uppercase digits, for
                // example 255 as 0xFF.
                var hexBox = new TextBox
                {
                    Text = "0x" + option.DefaultValue.ToString("X"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

                // Attach the select-all handlers
                SelectAllOnFocus(hexBox);

                hexBox.PreviewTextInput += (s, e) =>
                {
                    string newText = hexBox.Text + e.Text;
                    // Tests the current text with the new input added at its end against a pattern
                    // of an optional 0 or 0x prefix followed by hex digits. The caret position and
                    // any selection are not taken into account.
                    e.Handled = !Regex.IsMatch(newText, @"^(0[xX]?)?[0-9a-fA-F]*$");
                };

                hexBox.LostFocus += (s, e) =>
                {
                    string text = hexBox.Text.Trim();
                    bool isValid;
                    uint uint32Hex;
                    // The 0x prefix is optional and matched without regard to case. HexNumber
                    // parsing does not accept a prefix, so it is cut off first.
                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        isValid = uint.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out uint32Hex);
                    }
                    else
                    {
                        isValid = uint.TryParse(text, NumberStyles.HexNumber, null, out uint32Hex);
                    }

                    // Check Min/Max independently
                    if (isValid)
                    {
                        if (option.MinValue.HasValue && uint32Hex < option.MinValue.Value)
                            isValid = false;

                        if (option.MaxValue.HasValue && uint32Hex > option.MaxValue.Value)
                            isValid = false;
                    }
                    // Normalizes the text, so 0xff becomes 0xFF. When parsing failed, TryParse
                    // left the value at 0, so the text becomes 0x0 while the box is marked
                    // invalid.
                    hexBox.Text = "0x" + uint32Hex.ToString("X");
                    // The bounds are shown in hex, in the same 0x style as the box.
                    string errorMessage = $"Value out of range.\nMin: 0x{option.MinValue ?? 0:X}\nMax: 0x{option.MaxValue ?? UInt32.MaxValue:X}";
                    SetValidationState(hexBox, isValid, errorMessage, option);
                };


                return hexBox;

            // CAN identifier entry. It uses the same hex input rules as uint32h but is judged
            // against the identifier ranges instead of MinValue and MaxValue.
            case "uint32c":
                var canBox = new TextBox
                {
                    Text = "0x" + option.DefaultValue.ToString("X"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    Tag = option.Name
                };

                // Attach the select-all handlers
                SelectAllOnFocus(canBox);

                canBox.PreviewTextInput += (s, e) =>
                {
                    string newText = canBox.Text + e.Text;
                    e.Handled = !Regex.IsMatch(newText, @"^(0[xX]?)?[0-9a-fA-F]*$");
                };

                canBox.LostFocus += (s, e) =>
                {
                    string text = canBox.Text.Trim();
                    uint uint32Can = 0;
                    bool canParsed;

                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        canParsed = uint.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out uint32Can);
                    }
                    else
                    {
                        canParsed = uint.TryParse(text, NumberStyles.HexNumber, null, out uint32Can);
                    }

                    // CAN ID validation: 0-2047 (0x7FF) or 1048576-536870911 (0x100000 - 0x1FFFFFFF)
                    bool canValid = canParsed && (uint32Can <= 0x7FF || (uint32Can >= 0x100000 && uint32Can <= 0x1FFFFFFF));

                    // Reformat the display to hex; text that does not fit a uint stays as typed,
                    // marked invalid.
                    if (canParsed) canBox.Text = "0x" + uint32Can.ToString("X");

                    string errorMessage = "Invalid CAN ID.\nStandard: 0x000 - 0x7FF\nExtended: 0x00100000 - 0x1FFFFFFF";

                    // Examples: 0x7FF and 0x100000 pass, while 0x800 and 0x20000000 fail and turn
                    // the border red.
                    SetValidationState(canBox, canValid, errorMessage, option);
                };

                return canBox;

            case "bitoffset":
                // Packs a byte offset and a bit index into one value: the byte offset in the low 8
                // bits and the bit index in the next 8. DefaultValue 0x0305 therefore shows byte 5
                // and bit 3. The columns are label, box, label, box, and the Grid's Tag holds the
                // option name.
                var bitOffsetGrid = new Grid
                {
                    Tag = option.Name
                };
                bitOffsetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bitOffsetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bitOffsetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                bitOffsetGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Extract original help text (if any) then append extra info
                var baseHelp = option.HelpText?.Replace("\\n", Environment.NewLine) ?? "";
                // The range text is appended to the option's own help. ValidateAllControls
                // rebuilds the same strings, so the tooltips of valid boxes match either way.
                var byteTip = baseHelp + "\n\nByte offset in the CAN message.\nRange: 1-64 (index starts at 1)";
                var bitTip = baseHelp + "\n\nBit position within the byte.\nEnter as number (0-7) or hex mask (0x01 - 0x80).\nBit 0 = LSB (0x01), Bit 7 = MSB (0x80)";

                // "Byte:" label
                var byteLabel = new TextBlock
                {
                    Text = "Byte:",
                    Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 5)
                };

                // "Bit:" label
                var bitLabel = new TextBlock
                {
                    Text = "Bit:",
                    Foreground = Brushes.Gray,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 5, 5)
                };

                // Byte offset textbox (low byte of uint16)
                var byteBox = new TextBox
                {
                    Text = (option.DefaultValue & 0xFF).ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    ToolTip = byteTip,
                    Tag = option.Name
                };

                // Bit index textbox (high byte of uint16)
                var bitBox = new TextBox
                {
                    Text = ((option.DefaultValue >> 8) & 0xFF).ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    CaretBrush = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    Margin = new Thickness(0, 0, 0, 5),
                    ToolTip = bitTip,
                    Tag = option.Name
                };

                // Both boxes carry the same option name in Tag, but SetValidationState tracks them
                // separately through the _byte and _bit suffixes.
                SelectAllOnFocus(byteBox);
                SelectAllOnFocus(bitBox);

                // Byte textbox: digits only
                byteBox.PreviewTextInput += (s, e) =>
                {
                    e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
                };

                // Byte textbox: validate 1-64
                byteBox.LostFocus += (s, e) =>
                {
                    // Accepts 1 through 64. Both 0 and 65 are invalid, as is any text that ushort
                    // cannot parse.
                    bool isValid = ushort.TryParse(byteBox.Text, out ushort bytePos) && bytePos >= 1 && bytePos <= 64;
                    SetValidationState(byteBox, isValid, "Byte offset must be 1-64.", option, "_byte", byteTip);
                };

                // Bit textbox: allow digits and 0x prefix hex
                bitBox.PreviewTextInput += (s, e) =>
                {
                    string newText = bitBox.Text + e.Text;
                    e.Handled = !Regex.IsMatch(newText, @"^(0[xX]?)?[0-9a-fA-F]*$");
                };

                // Bit textbox: validate and convert single-bit hex mask (0x01-0x80) to index, otherwise 0-7
                bitBox.LostFocus += (s, e) =>
                {
                    string text = bitBox.Text.Trim();
                    bool isValid = false;

                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    {
                        // A mask is accepted only if it is nonzero and a power of two. mask &
                        // (mask - 1) clears the lowest set bit, so 0x10 gives 0 and passes, while
                        // 0x18 gives 0x10 and fails. Values above 0xFF fail byte.TryParse.
                        if (byte.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out byte mask) && mask != 0 && (mask & (mask - 1)) == 0)
                        {
                            isValid = true;
                            // Convert single-bit mask to index: 0x01->0, 0x02->1, ..., 0x80->7
                            int index = 0;
                            // Shifts until only the single set bit sits at position 0; for 0x10
                            // the loop stops at index 4. It always ends, because the mask was just
                            // shown to have exactly one set bit.
                            while ((mask >> index) != 1)
                                index++;
                            // Rewrites the box as the decimal index, so later reads see a plain
                            // number.
                            bitBox.Text = index.ToString();
                        }
                    }
                    else
                    {
                        // Without a prefix the text is read as a decimal index from 0 to 7; 8 or
                        // higher is invalid.
                        if (int.TryParse(text, out int bitPos) && bitPos >= 0 && bitPos <= 7)
                            isValid = true;
                    }

                    SetValidationState(bitBox, isValid, "Bit must be 0-7 or hex mask\n(0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80).", option, "_bit", bitTip);
                };

                // Assemble grid
                Grid.SetColumn(byteLabel, 0);
                Grid.SetColumn(byteBox, 1);
                Grid.SetColumn(bitLabel, 2);
                Grid.SetColumn(bitBox, 3);

                bitOffsetGrid.Children.Add(byteLabel);
                bitOffsetGrid.Children.Add(byteBox);
                bitOffsetGrid.Children.Add(bitLabel);
                bitOffsetGrid.Children.Add(bitBox);

                return bitOffsetGrid;

            case "reserved":
                // Reserved fields are always filled with zero — no UI needed
                return null;

            default:
                // Any other type string ends layout generation with this exception.
                throw new Exception("Unknown type :" + option.Type);
        }
    }

    /// <summary>
    /// Hooks OnUserChanged to the change event of each supported control kind. A bit-offset Grid
    /// starts with its Byte label rather than a Slider, so it matches none of the branches;
    /// ApplyNotice and ApplyDependency use the same test.
    /// </summary>
    private void ApplyUserChangedCallback(FrameworkElement control)
    {
        if (control is CheckBox checkBox)
        {
            checkBox.Checked += (s, e) => OnUserChanged?.Invoke();
            checkBox.Unchecked += (s, e) => OnUserChanged?.Invoke();
        }
        else if (control is TextBox textBox)
        {
            // TextChanged fires on every keystroke. It also fires for text set by SetControlValue
            // and for the reformatting done in the LostFocus handlers.
            textBox.TextChanged += (s, e) => OnUserChanged?.Invoke();
        }
        else if (control is ComboBox comboBox)
        {
            comboBox.SelectionChanged += (s, e) => OnUserChanged?.Invoke();
        }
        else if (control is Grid grid && grid.Children[0] is Slider slider)
        {
            slider.ValueChanged += (s, e) => OnUserChanged?.Invoke();
        }
    }

    private void ApplyNotice(FrameworkElement control, ushort? noticeID, bool onlyOnEnable, List<Notice> notices)
    {
        // Looks the notice up by ID. A missing ID, or a null one, leaves the control with no
        // notice handler; the handler keeps the notice object it found.
        var notice = notices.FirstOrDefault(n => n.ID == noticeID);

        if (notice != null)
        {
            // Handle CheckBox changes
            if (control is CheckBox checkBox)
            {
                // For a checkbox, checking always triggers the notice; unchecking triggers it only
                // for change notices.
                checkBox.Checked += (s, e) => ShowNotice(notice.Message, notice.Icon);
                if (!onlyOnEnable)
                {
                    checkBox.Unchecked += (s, e) => ShowNotice(notice.Message, notice.Icon);
                }
            }
            // Handle TextBox changes
            else if (control is TextBox textBox)
            {
                // Text boxes, combo boxes and sliders trigger the notice on every change, whatever
                // onlyOnEnable says.
                textBox.TextChanged += (s, e) => ShowNotice(notice.Message, notice.Icon);
            }
            // Handle ComboBox changes
            else if (control is ComboBox comboBox)
            {
                comboBox.SelectionChanged += (s, e) => ShowNotice(notice.Message, notice.Icon);
            }
            // Handle Slider changes
            else if (control is Grid grid && grid.Children[0] is Slider slider)
            {
                slider.ValueChanged += (s, e) => ShowNotice(notice.Message, notice.Icon);
            }
        }
    }

    /// <summary>
    /// Shows the notice text in a modal box titled Important. The suppression test comes before the
    /// session flag is set, so a notice suppressed during a load does not use up the one box
    /// allowed per instance.
    /// </summary>
    private void ShowNotice(string message, MessageBoxImage icon)
    {
        if (SuppressUserInteraction)
            return;
        if (_noticeShownThisSession) return;
        _noticeShownThisSession = true;

        // Replace "\\n" with actual new line
        MessageBox.Show(message.Replace("\\n", "\n"), "Important", MessageBoxButton.OK, icon);
    }

    /// <summary>
    /// Parses an expression such as Mode==2 or Speed&gt;10 into target name, comparison and value,
    /// then subscribes the dependent control to the target's change event. Splitting on =, &gt; and
    /// &lt; with empty entries removed gives Mode and 2; removing those from the original text
    /// leaves == as the condition.
    /// </summary>
    private void ApplyDependency(FrameworkElement control, string dependency)
    {
        // Attempt to parse the dependency expression
        // Supported dependencies follow C# if statement syntax, so the operators are the same
        var parts = dependency.Split(new[] { '=', '>', '<' }, StringSplitOptions.RemoveEmptyEntries);
        // An expression that does not split into exactly two pieces, such as one with two
        // comparisons, is dropped without a message.
        if (parts.Length != 2) return;

        string targetName = parts[0].Trim();
        string targetValue = parts[1].Trim();
        string condition = dependency.Replace(targetName, "").Replace(targetValue, "").Trim();


        // Distinguish between checkbox, textbox, combobox and slider targets.
        if (_controls.ContainsKey(targetName))
        {
            // Reached only when the target is already registered. Otherwise nothing is subscribed
            // or recorded, and the dependent control keeps its default enabled state.
            var targetControl = _controls[targetName];

            if (targetControl is CheckBox checkBox)
            {
                // The value compared is the text of a bool?, True or False, so a checkbox
                // dependency must be written as Name==True or Name==False.
                checkBox.Checked += (s, e) => UpdateDependency(control, condition, targetValue, checkBox.IsChecked.ToString());
                checkBox.Unchecked += (s, e) => UpdateDependency(control, condition, targetValue, checkBox.IsChecked.ToString());
            }
            else if (targetControl is TextBox textBox)
            {
                textBox.TextChanged += (s, e) => UpdateDependency(control, condition, targetValue, textBox.Text);
            }
            else if (targetControl is ComboBox comboBox)
            {
                comboBox.SelectionChanged += (s, e) =>
                {
                    // Maps the display name back to its ushort through the option whose Name
                    // equals the combo box Tag. Dependencies therefore compare against the stored
                    // number, not the visible text.
                    if (comboBox.SelectedItem is string selectedDisplayName)
                    {
                        var selectedOption = _groups
                            .SelectMany(g => g.Options)
                            .FirstOrDefault(o => o.Name == (string)comboBox.Tag);

                        if (selectedOption != null && selectedOption.DropdownOptions.TryGetValue(selectedDisplayName, out ushort selectedValue))
                        {
                            UpdateDependency(control, condition, targetValue, selectedValue.ToString());
                        }
                    }
                };
            }
            else if (targetControl is Grid grid && grid.Children[0] is Slider slider)
            {
                // The slider's double is passed as text; with snapping it is a whole number such
                // as 12.
                slider.ValueChanged += (s, e) => UpdateDependency(control, condition, targetValue, slider.Value.ToString());
            }

            // Only register dependencies where the target control exists in the _controls dictionary
            _pendingDependencies.Add((control, dependency));
        }

    }

    /// <summary>
    /// Enables or disables one control from a comparison. == compares the strings exactly, so 2 and
    /// 2.0 differ. &gt; and &lt; parse both sides as double, so Speed&gt;10 enables the control at
    /// 11 and disables it at 10. Any other condition text leaves enable false and disables the
    /// control.
    /// </summary>
    private void UpdateDependency(FrameworkElement control, string condition, string targetValue, string currentValue)
    {
        bool enable = false;

        // If a parse throws, the exception is swallowed before IsEnabled is touched, and the
        // control keeps its previous state. For example, text abc in a target box leaves a >
        // dependent as it was.
        try
        {
            switch (condition)
            {
                case "==":
                    enable = currentValue == targetValue;
                    break;
                case ">":
                    enable = double.Parse(currentValue) > double.Parse(targetValue);
                    break;
                case "<":
                    enable = double.Parse(currentValue) < double.Parse(targetValue);
                    break;
            }

            // Disabled controls are also dimmed to half opacity.
            control.IsEnabled = enable;
            control.Opacity = enable ? 1.0 : 0.5;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Makes every way of entering the box select its whole text, so typing replaces the old value.
    /// </summary>
    private void SelectAllOnFocus(TextBox textBox)
    {
        // Standard select-all when focus comes via tab
        textBox.GotKeyboardFocus += (s, e) => ((TextBox)s).SelectAll();

        // Click validation logic
        textBox.PreviewMouseLeftButtonDown += (s, e) =>
        {
            // Check if its engaged, if not, give it focus and select
            if (!textBox.IsKeyboardFocusWithin)
            {
                // Focusing raises GotKeyboardFocus, which selects all the text. Marking the click
                // handled stops the mouse-down from then placing the caret and clearing that
                // selection. Clicks on a box that already has focus go through normally.
                textBox.Focus();
                e.Handled = true; // If clicked on while unselected, do not treat user click handling.
            }
        };

    }

    /// <summary>
    /// Records one box's result under option.Name plus suffix and recolors the box. A valid box
    /// gets the given valid tooltip, or else the option help text with real newlines; an invalid
    /// box gets the error text. Every call refreshes the buttons, so they unblock as soon as the
    /// last key is removed.
    /// </summary>
    private void SetValidationState(TextBox box, bool valid, string errorMessage, Option option, string suffix = "", string validTooltip = null)
    {
        string key = option.Name + suffix;

        if (valid)
        {
            box.BorderBrush = Brushes.Gray;
            box.ToolTip = validTooltip ?? option.HelpText?.Replace("\\n", Environment.NewLine);
            _invalidControls.Remove(key);
        }
        else
        {
            box.BorderBrush = Brushes.Red;
            box.ToolTip = errorMessage;
            // A HashSet ignores a second Add of the same key, so repeated failures of one box
            // count once.
            _invalidControls.Add(key);
        }

        UpdateButtonStates();
    }

    /// <summary>
    /// Reruns the lost-focus checks on every registered option. It is used after loads and default
    /// resets, where values are set in code and no focus change occurs. Checkboxes, combo boxes and
    /// sliders have no checks.
    /// </summary>
    private void ValidateAllControls()
    {
        foreach (var group in _groups)
        {
            foreach (var option in group.Options)
            {
                if (!_controls.TryGetValue(option.Name, out var control))
                    continue;

                var optType = option.Type?.ToLower();

                if (optType == "bitoffset")
                {
                    if (control is Grid bitGrid)
                    {
                        var textBoxes = bitGrid.Children.OfType<TextBox>().ToArray();
                        // Only a Grid holding exactly the two bit-offset boxes is checked;
                        // anything else is skipped.
                        if (textBoxes.Length != 2) continue;

                        var baseHelp = option.HelpText?.Replace("\\n", Environment.NewLine) ?? "";
                        var byteTip = baseHelp + "\n\nByte offset in the CAN message.\nRange: 1-64 (index starts at 1)";
                        var bitTip = baseHelp + "\n\nBit position within the byte.\nEnter as number (0-7) or hex mask (0x01 - 0x80).\nBit 0 = LSB (0x01), Bit 7 = MSB (0x80)";

                        // Byte textbox
                        bool byteValid = ushort.TryParse(textBoxes[0].Text, out ushort bytePos) && bytePos >= 1 && bytePos <= 64;
                        SetValidationState(textBoxes[0], byteValid, "Byte offset must be 1-64.", option, "_byte", byteTip);

                        // Bit textbox
                        string bitText = textBoxes[1].Text.Trim();
                        bool bitValid = false;

                        if (bitText.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        {
                            // Unlike the lost-focus handler, this does not rewrite a valid mask to
                            // its index; GetControlValue converts it when reading instead.
                            if (byte.TryParse(bitText.Substring(2), NumberStyles.HexNumber, null, out byte mask))
                                bitValid = mask != 0 && (mask & (mask - 1)) == 0;
                        }
                        else
                        {
                            if (int.TryParse(bitText, out int bitPos))
                                bitValid = bitPos >= 0 && bitPos <= 7;
                        }

                        SetValidationState(textBoxes[1], bitValid, "Bit must be 0-7 or hex mask\n(0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80).", option, "_bit", bitTip);
                        continue;
                    }
                }

                // Text boxes are judged by the number GetControlValue reads, which is hex for
                // uint32h and uint32c and decimal otherwise. uint16 also checks the raw text with
                // TryParse first.
                if (control is TextBox textBox)
                {
                    uint value = GetControlValue(control);
                    bool isValid = true;
                    string error = "";

                    switch (optType)
                    {
                        case "uint16":
                            isValid = ushort.TryParse(textBox.Text, out _);
                            if (isValid)
                            {
                                if (option.MinValue.HasValue && value < option.MinValue.Value) isValid = false;
                                if (option.MaxValue.HasValue && value > option.MaxValue.Value) isValid = false;
                            }
                            error = $"Value out of range.\nMin: {option.MinValue ?? 0}\nMax: {option.MaxValue ?? ushort.MaxValue}";
                            break;

                        case "uint32":
                            if (option.MinValue.HasValue && value < option.MinValue.Value) isValid = false;
                            if (option.MaxValue.HasValue && value > option.MaxValue.Value) isValid = false;
                            error = $"Value out of range.\nMin: {option.MinValue ?? 0}\nMax: {option.MaxValue ?? UInt32.MaxValue}";
                            break;

                        case "uint32h":
                            if (option.MinValue.HasValue && value < option.MinValue.Value) isValid = false;
                            if (option.MaxValue.HasValue && value > option.MaxValue.Value) isValid = false;
                            error = $"Value out of range.\nMin: 0x{option.MinValue ?? 0:X}\nMax: 0x{option.MaxValue ?? UInt32.MaxValue:X}";
                            break;

                        case "uint32c":
                            // Uses the same CAN ranges as the lost-focus check: up to 0x7FF, or
                            // from 0x100000 to 0x1FFFFFFF.
                            isValid = value <= 0x7FF || (value >= 0x100000 && value <= 0x1FFFFFFF);
                            error = "Invalid CAN ID.\nStandard: 0x000 - 0x7FF\nExtended: 0x00100000 - 0x1FFFFFFF";
                            break;
                    }

                    SetValidationState(textBox, isValid, error, option);
                }
            }
        }
    }

    /// <summary>
    /// Blocks the write and save buttons while any key is in _invalidControls. It turns off hit
    /// testing and focus and fades them to 0.4 opacity, and leaves IsEnabled untouched. Buttons not
    /// yet registered are null and are skipped.
    /// </summary>
    private void UpdateButtonStates()
    {
        bool hasErrors = _invalidControls.Count > 0;
        string tooltip = hasErrors ? "Correct the red marked settings first" : null;

        foreach (var button in new[] { _writeButton, _saveButton })
        {
            if (button != null)
            {
                button.IsHitTestVisible = !hasErrors;
                button.Focusable = !hasErrors;
                button.Opacity = hasErrors ? 0.4 : 1.0;
                button.ToolTip = tooltip;
            }
        }
    }

    /// <summary>
    /// Applies each recorded dependency once, using the target's present value and the same
    /// comparison the change handlers make. This is needed after layout, because initial values are
    /// set before the handlers exist, and after loads, because setting a value a control already
    /// holds raises no event.
    /// </summary>
    public void EvaluateAllDependencies()
    {
        foreach (var (control, dependency) in _pendingDependencies)
        {
            // The expression is parsed here the same way as in ApplyDependency, so the two must be
            // changed together.
            var parts = dependency.Split(new[] { '=', '>', '<' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) continue;

            string targetName = parts[0].Trim();
            string targetValue = parts[1].Trim();
            string condition = dependency.Replace(targetName, "").Replace(targetValue, "").Trim();

            if (_controls.ContainsKey(targetName))
            {
                var targetControl = _controls[targetName];

                if (targetControl is CheckBox checkBox)
                {
                    UpdateDependency(control, condition, targetValue, checkBox.IsChecked.ToString());
                }
                else if (targetControl is TextBox textBox)
                {
                    UpdateDependency(control, condition, targetValue, textBox.Text);
                }
                else if (targetControl is ComboBox comboBox)
                {
                    // A combo box with no selection is skipped, and the dependent control is left
                    // as it is.
                    if (comboBox.SelectedItem is string selectedDisplayName)
                    {
                        var selectedOption = _groups
                            .SelectMany(g => g.Options)
                            .FirstOrDefault(o => o.Name == (string)comboBox.Tag);

                        if (selectedOption != null && selectedOption.DropdownOptions.TryGetValue(selectedDisplayName, out ushort selectedValue))
                        {
                            UpdateDependency(control, condition, targetValue, selectedValue.ToString());
                        }
                    }
                }
                else if (targetControl is Grid grid && grid.Children[0] is Slider slider)
                {
                    UpdateDependency(control, condition, targetValue, slider.Value.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Can be called after GenerateLayout or at any later time; the buttons immediately reflect the
    /// current validation state.
    /// </summary>
    public void RegisterExternalButtons(Button writeButton, Button saveButton)
    {
        _writeButton = writeButton;
        _saveButton = saveButton;
        UpdateButtonStates();
    }

    /// <summary>
    /// The file is the ASCII header followed directly by the block from
    /// CreateSettingsDataArrayFromValues. Exceptions from SetValuesFromSettingsDataArray, including
    /// an app ID mismatch, are shown like the other invalid files.
    /// </summary>
    public void LoadSettings()
    {
        var openFileDialog = new Microsoft.Win32.OpenFileDialog
        {
            AddExtension = true,
            DefaultExt = "bbset", // Set default extension
            Filter = "SeltaVio Setting Files (*.bbset)|*.bbset", // Specify .bbset files
        };

        // Nothing happens when the dialog is cancelled.
        if (openFileDialog.ShowDialog() == true)
        {
            // Reads the whole file. A read failure, such as a locked file, is not caught in this
            // method.
            byte[] fullFileBytes = File.ReadAllBytes(openFileDialog.FileName);

            // Expected header
            string expectedHeader = "NORVEVO_bb_settings";
            // The header is 19 bytes and must match the text used by SaveSettings,
            // PeekAppIdFromBbsetFile and LoadSettingsFromPath.
            byte[] expectedHeaderBytes = Encoding.ASCII.GetBytes(expectedHeader);

            // Check if the file is large enough to contain the header
            if (fullFileBytes.Length < expectedHeaderBytes.Length)
            {
                MessageBox.Show("Invalid file format: File is too short to contain the header.");
                return;
            }

            // Extract the header from the file
            byte[] fileHeader = new byte[expectedHeaderBytes.Length];
            Buffer.BlockCopy(fullFileBytes, 0, fileHeader, 0, expectedHeaderBytes.Length);

            // Validate the header
            if (!fileHeader.SequenceEqual(expectedHeaderBytes))
            {
                MessageBox.Show("Invalid file format: Header does not match.");
                return;
            }

            // Extract the remaining bytes as the settings data array
            byte[] settingsDataArray = new byte[fullFileBytes.Length - expectedHeaderBytes.Length];
            // Everything after the header is the word array: the length word, the app ID word,
            // then the data.
            Buffer.BlockCopy(fullFileBytes, expectedHeaderBytes.Length, settingsDataArray, 0, settingsDataArray.Length);

            // Notices are suppressed while values are pushed into the controls. The finally block
            // clears the flag even on the early return from the catch.
            SuppressUserInteraction = true;
            try
            {
                // A bad length or a mismatched app ID throws before any control changes, so a
                // rejected file leaves the form untouched.
                SetValuesFromSettingsDataArray(settingsDataArray);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Invalid file : " + ex.Message);
                return;
            }
            finally
            {
                SuppressUserInteraction = false;
            }
            // Runs only after a successful load, and marks any loaded value that breaks its range.
            ValidateAllControls();
        }
    }

    /// <summary>
    /// Writes the header followed by CreateSettingsDataArrayFromValues, which is the layout
    /// LoadSettings and LoadSettingsFromPath expect. This method does not consult _invalidControls
    /// itself.
    /// </summary>
    public void SaveSettings()
    {
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            AddExtension = true,
            DefaultExt = "bbset", // Set default extension
            Filter = "SeltaVio Setting Files (*.bbset)|*.bbset", // Specify .bbset files
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            byte[] settingsData = CreateSettingsDataArrayFromValues();

            // Define the header as ASCII bytes
            string header = "NORVEVO_bb_settings";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);

            // Combine header and settings data
            byte[] fullData = new byte[headerBytes.Length + settingsData.Length];
            System.Buffer.BlockCopy(headerBytes, 0, fullData, 0, headerBytes.Length);
            System.Buffer.BlockCopy(settingsData, 0, fullData, headerBytes.Length, settingsData.Length);

            // Replaces any existing file at the chosen path.
            File.WriteAllBytes(saveFileDialog.FileName, fullData);
        }
    }

    /// <summary>
    /// Pushes every option's DefaultValue into its control without setting SuppressUserInteraction,
    /// so a change that fires a notice can still show it. Dependent controls update through the
    /// targets' change events rather than through EvaluateAllDependencies.
    /// </summary>
    public void ResetToDefaultSettings()
    {
        foreach (var group in _groups)
        {
            foreach (var option in group.Options)
            {
                if (_controls.TryGetValue(option.Name, out var control))
                {
                    SetControlValue(control, option.DefaultValue);
                }
            }
        }
        ValidateAllControls();
    }

    /// <summary>
    /// Same as ResetToDefaultSettings, but with notices suppressed while the values change.
    /// </summary>
    public void SetDefaultValues()
    {
        SuppressUserInteraction = true;
        // Iterate through all settingGroups and set default values
        foreach (var group in _groups)
        {
            foreach (var option in group.Options)
            {
                if (_controls.TryGetValue(option.Name, out var control))
                {
                    SetControlValue(control, option.DefaultValue);
                }
            }
        }
        SuppressUserInteraction = false;
        ValidateAllControls();
    }

    /// <summary>
    /// Decodes a settings blob into the controls. In 16-bit words, word 0 is the data length and
    /// word 1 the app ID, and option.Offset indexes this same array, so offsets 0 and 1 are the
    /// header words. Returns the display names of options whose words lie beyond the stated length
    /// and that took their defaults instead.
    /// </summary>
    public List<string> SetValuesFromSettingsDataArray(byte[] byteArray)
    {
        // Fewer than 4 bytes cannot hold both header words.
        if (byteArray.Length < 4)
        {
            throw new Exception($"Received settings blob is too small ({byteArray.Length} bytes).");
        }

        if (byteArray.Length % 2 != 0)
        {
            throw new Exception("The byte array length must be even to convert to ushort array.");
        }

        // Convert byte array to ushort array
        ushort[] settingsDataArray = new ushort[byteArray.Length / 2];
        // Copies bytes into words in the machine's byte order, which is little-endian on usual
        // Windows hardware. CreateSettingsDataArrayFromValues uses the same copy in reverse.
        Buffer.BlockCopy(byteArray, 0, settingsDataArray, 0, byteArray.Length);
        ushort dataLength = settingsDataArray[0];
        ushort appID = settingsDataArray[1];

        // With the length forced to 0, the only option that can pass the range tests below is a
        // 16-bit one at offset 0; all others take their defaults and are listed.
        if (dataLength == 0xFFFF)
            dataLength = 0x0000; //emulate a bus busters sending a partial, corrupt, array. Due to being built for 0x0000.

        // Example: a 10-byte blob has 5 words. A length of 3 passes, since 3 + 2 = 5, while a
        // length of 4 throws.
        if (dataLength + 2 > settingsDataArray.Length)
        {
            throw new Exception("Provided settings array is corrupt");
        }

        // Checked after the size checks and before any control changes. The exception carries the
        // blob's app ID and the current one.
        if (_appID != appID)
        {
            throw new SettingsAppIdMismatchException(appID, _appID);
        }

        uint settingValue;
        List<string> defaultedSettings = new List<string>();

        foreach (var group in _groups)
        {
            foreach (var option in group.Options)
            {
                if (_controls.TryGetValue(option.Name, out var control))
                {
                    // Read value based on type and offset
                    if (option.IsUInt32 && option.Offset + 1 < dataLength + 1)
                    {
                        // A 32-bit value needs words Offset and Offset + 1, both no higher than
                        // the length, with the low word first. Example with length 6: a 32-bit
                        // option at offset 5 reads words 5 and 6, while at offset 6 it is
                        // defaulted. The earlier length check keeps these indexes inside the
                        // array.
                        settingValue = settingsDataArray[option.Offset] | ((uint)settingsDataArray[option.Offset + 1] << 16);
                    }
                    else if (!option.IsUInt32 && option.Offset < dataLength + 1)
                    {
                        // A 16-bit option is read when its Offset is no higher than the length.
                        settingValue = settingsDataArray[option.Offset];
                    }
                    else
                    {
                        // An option outside the stored length gets its default and is named in the
                        // returned list.
                        settingValue = option.DefaultValue;
                        defaultedSettings.Add(option.DisplayName);
                    }

                    // Apply read value to control
                    SetControlValue(control, settingValue);
                }
            }
        }
        // Reapplied because setting a control to the value it already holds raises no event.
        EvaluateAllDependencies();
        return defaultedSettings;
    }

    /// <summary>
    /// Builds the word array from the current control values. The length is the highest word any
    /// option uses: its Offset, plus one for 32-bit options. Example: a 16-bit option at offset 2
    /// and a 32-bit one at offset 4 give length 5, an array of 7 words and 14 bytes. Groups without
    /// options count as 0, and the cast keeps only the low 16 bits.
    /// </summary>
    public byte[] CreateSettingsDataArrayFromValues()
    {
        ushort dataLength = (ushort)(_groups?.Any() == true ? _groups.Max(g => g.Options?.Any() == true ? g.Options.Max(o => o.Offset + (o.IsUInt32 ? 1 : 0)) : 0) : 0);
        // Words with no registered control, such as those of reserved options, stay 0 from array
        // creation.
        ushort[] settingsDataArray = new ushort[dataLength + 2];
        settingsDataArray[0] = dataLength;
        settingsDataArray[1] = _appID;

        foreach (var group in _groups)
        {
            foreach (var option in group.Options)
            {
                if (_controls.TryGetValue(option.Name, out var control))
                {
                    uint value = GetControlValue(control);
                    if (option.IsUInt32)
                    {
                        // Store 32-bit value in two 16-bit fields
                        settingsDataArray[option.Offset] = (ushort)(value & 0xFFFF); // Lower 16 bits
                        settingsDataArray[option.Offset + 1] = (ushort)(value >> 16); // Upper 16 bits
                    }
                    else
                    {
                        // Store 16-bit value in one field
                        settingsDataArray[option.Offset] = (ushort)value;
                    }
                }
            }
        }

        // Two bytes per word, in the order SetValuesFromSettingsDataArray reads them.
        byte[] byteArray = new byte[settingsDataArray.Length * 2];
        Buffer.BlockCopy(settingsDataArray, 0, byteArray, 0, byteArray.Length);
        return byteArray;
    }

    /// <summary>
    /// Shows a stored number in a control, the reverse of GetControlValue. Text boxes find their
    /// option through Tag to choose hex or decimal display. Setting a value raises the control's
    /// change events, so dependency, notice and OnUserChanged handlers run.
    /// </summary>
    private void SetControlValue(FrameworkElement control, uint value)
    {
        if (control is CheckBox checkBox)
        {
            // Only 1 checks the box; 0 and every other number uncheck it.
            checkBox.IsChecked = value == 1;
        }
        else if (control is TextBox textBox)
        {
            // Check if this is a 32-bit hex (uint32h) or CAN ID (uint32c) field
            var option = _groups?.SelectMany(g => g.Options)
                .FirstOrDefault(o => o.Name == (string)textBox.Tag);
            var optType = option?.Type?.ToLower();
            if (optType == "uint32h" || optType == "uint32c")
            {
                textBox.Text = "0x" + value.ToString("X");
            }
            else
            {
                textBox.Text = value.ToString(); // Decimal display
            }
        }
        else if (control is ComboBox comboBox)
        {
            var option = _groups?.SelectMany(g => g.Options)
                .FirstOrDefault(o => o.Name == (string)comboBox.Tag);

            if (option != null)
            {
                // Matches the value cut to 16 bits. If no entry has it, the Key is null and the
                // selection is cleared.
                var displayNameForValue = option.DropdownOptions
                    .FirstOrDefault(kvp => kvp.Value == (ushort)value).Key;

                comboBox.SelectedItem = displayNameForValue;
            }
        }
        else if (control is Grid grid)
        {
            // Slider (range types like uint16s, uint32s)
            var slider = grid.Children.OfType<Slider>().FirstOrDefault();
            if (slider != null)
            {
                // WPF coerces a value outside Minimum and Maximum into that range.
                slider.Value = value;
                return;
            }
            // BitOffset — populate the byte and bit textboxes
            var bitOffsetBoxes = grid.Children.OfType<TextBox>().ToArray();
            if (bitOffsetBoxes.Length == 2)
            {
                // Splits the packed value, so 0x0305 shows byte 5 and bit 3.
                bitOffsetBoxes[0].Text = (value & 0xFF).ToString();
                bitOffsetBoxes[1].Text = ((value >> 8) & 0xFF).ToString();
            }
        }
    }

    /// <summary>
    /// Reads a control as a uint for saving and validation. Text that does not parse reads as 0.
    /// </summary>
    private uint GetControlValue(FrameworkElement control)
    {
        if (control is CheckBox checkBox)
        {
            return (uint)(checkBox.IsChecked == true ? 1 : 0);
        }
        else if (control is TextBox textBox)
        {
            // Check if this is a 32-bit hex (uint32h) or CAN ID (uint32c) field
            // If so, parse the text as hex regardless of the 0x prefix visibility
            var option = _groups?.SelectMany(g => g.Options)
                .FirstOrDefault(o => o.Name == (string)textBox.Tag);
            var optType = option?.Type?.ToLower();
            // Hex boxes accept text with or without 0x. Text that does not parse as hex reads as
            // 0.
            if (optType == "uint32h" || optType == "uint32c")
            {
                string text = textBox.Text.Trim();
                if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    text = text.Substring(2);
                if (uint.TryParse(text, NumberStyles.HexNumber, null, out uint hexVal))
                    return hexVal;
                return 0;
            }

            // A decimal box whose text fails to parse falls through to the final return of 0.
            if (uint.TryParse(textBox.Text, out uint value))
            {
                return value;
            }
        }
        else if (control is ComboBox comboBox)
        {
            var displayName = comboBox.SelectedItem?.ToString();
            var option = _groups?.SelectMany(g => g.Options)
                .FirstOrDefault(o => o.Name == (string)comboBox.Tag);

            if (option != null &&
                displayName != null &&
                option.DropdownOptions.TryGetValue(displayName, out var value))
            {
                return value;
            }

            // With no selection or an unknown name, the option's DefaultValue is used, or 0 if no
            // option has this Tag.
            return option?.DefaultValue ?? 0;
        }
        else if (control is Grid grid)
        {
            // Slider (range types like uint16s, uint32s)
            var slider = grid.Children.OfType<Slider>().FirstOrDefault();
            if (slider != null)
            {
                // The cast drops any fraction, though snapping already keeps the value whole.
                return (uint)slider.Value;
            }
            // BitOffset — read byte and bit textboxes, convert bit to 0-7 index
            var bitOffsetBoxes = grid.Children.OfType<TextBox>().ToArray();
            if (bitOffsetBoxes.Length == 2)
            {
                // A byte offset that fails to parse reads as 0.
                uint.TryParse(bitOffsetBoxes[0].Text, out uint bytePos);

                string bitText = bitOffsetBoxes[1].Text.Trim();
                uint bitIndex = 0;
                if (bitText.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    // Convert single-bit hex mask back to index (0x01->0, ..., 0x80->7)
                    if (byte.TryParse(bitText.Substring(2), NumberStyles.HexNumber, null, out byte mask))
                    {
                        // Counts shifts until one bit remains, which gives the index of the
                        // highest set bit: 0x10 gives 4. A zero mask gives index 0.
                        while (mask > 1) { mask >>= 1; bitIndex++; }
                    }
                }
                else
                {
                    // A failed TryParse leaves bitIndex at 0.
                    uint.TryParse(bitText, out bitIndex);
                }

                // Example: byte 5 and bit 3 give (3 << 8) | 5 = 773, or 0x0305, the same packing
                // the bit-offset control uses for its default.
                return (bitIndex << 8) | bytePos;
            }
        }
        return 0; // Default fallback
    }

    /// <summary>
    /// Runs the handler given to the constructor with a null sender and null arguments, so that
    /// handler must not rely on either.
    /// </summary>
    private void WriteSettings()
    {
        // Simulate a button click
        _writeClickHandler?.Invoke(null, null);
    }

    /// <summary>
    /// Reads only the appID from a .bbset file's settings data (no GUI changes).
    /// Returns null if the file doesn't exist or can't be read.
    /// </summary>
    private static ushort? PeekAppIdFromBbsetFile(string path)
    {
        // Any exception, for example from a locked or truncated file, gives null, so a bad file
        // only drops out of the match list.
        try
        {
            if (!File.Exists(path)) return null;
            var headerBytes = Encoding.ASCII.GetBytes("NORVEVO_bb_settings");
            var fileInfo = new FileInfo(path);
            // A file shorter than the header is refused here; one too short for the length and
            // app ID words fails the reads below.
            if (fileInfo.Length < headerBytes.Length) return null;

            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs))
            {
                // ReadBytes returns fewer bytes at end of file, and such a short read fails the
                // comparison.
                var storedHeader = br.ReadBytes(headerBytes.Length);
                if (!storedHeader.SequenceEqual(headerBytes)) return null;
                br.ReadUInt16(); // dataLength
                return br.ReadUInt16(); // appID
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Loads a .bbset settings file from a specific path and applies its values to the GUI.
    /// Used for auto-loading the matching startup settings file.
    /// </summary>
    private void LoadSettingsFromPath(string filePath)
    {
        // Same header and data handling as LoadSettings, but failures throw instead of showing
        // boxes, so the caller reports them.
        var headerBytes = Encoding.ASCII.GetBytes("NORVEVO_bb_settings");
        byte[] fullFileBytes = File.ReadAllBytes(filePath);

        if (fullFileBytes.Length < headerBytes.Length)
            throw new Exception("File too short.");

        byte[] fileHeader = new byte[headerBytes.Length];
        Buffer.BlockCopy(fullFileBytes, 0, fileHeader, 0, headerBytes.Length);

        if (!fileHeader.SequenceEqual(headerBytes))
            throw new Exception("Header does not match.");

        byte[] settingsDataArray = new byte[fullFileBytes.Length - headerBytes.Length];
        Buffer.BlockCopy(fullFileBytes, headerBytes.Length, settingsDataArray, 0, settingsDataArray.Length);

        // Notices stay suppressed during the load, and the flag is cleared even when loading
        // throws. Validation then runs only on success.
        SuppressUserInteraction = true;
        try
        {
            SetValuesFromSettingsDataArray(settingsDataArray);
        }
        finally
        {
            SuppressUserInteraction = false;
        }
        ValidateAllControls();
    }

    /// <summary>
    /// Shows a dialog asking the user whether to auto-load one or more matching
    /// .bbset files found in the program directory. When multiple files match,
    /// a list lets the user pick which one to load.
    /// Returns the selected file path, or null if user declines.
    /// </summary>
    private string ShowStartupBbsetDialog(List<string> matchingFiles)
    {
        // Starts on the first file, so a single match, or a list the user never touches, returns
        // that file.
        string selectedPath = matchingFiles[0];

        // The window is taller when a list of files has to fit.
        var dialog = new Window
        {
            Title = "Load Settings File",
            Width = 420,
            Height = matchingFiles.Count > 1 ? 315 : 245,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow
        };

        var contentPanel = new StackPanel { Margin = new Thickness(16) };
        dialog.Content = contentPanel;

        contentPanel.Children.Add(new TextBlock
        {
            Text = "A settings file was found in the program folder.\n\nWould you like to apply " +
            "these settings to the interface(s)\n that you're about to update?",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });

        if (matchingFiles.Count > 1)
        {
            var listBox = new ListBox
            {
                Height = 100,
                Margin = new Thickness(0, 0, 0, 6),
                ItemsSource = matchingFiles
                    .Select(p => System.IO.Path.GetFileNameWithoutExtension(p))
                    .ToList(),
                SelectedIndex = 0
            };
            // The list items are built from matchingFiles in the same order, so the list index
            // maps directly back to the full path.
            listBox.SelectionChanged += (s, e) =>
            {
                var i = listBox.SelectedIndex;
                if (i >= 0 && i < matchingFiles.Count)
                    selectedPath = matchingFiles[i];
            };
            contentPanel.Children.Add(listBox);
        }
        else
        {
            contentPanel.Children.Add(new TextBlock
            {
                Text = System.IO.Path.GetFileNameWithoutExtension(matchingFiles[0]),
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        contentPanel.Children.Add(new TextBlock
        {
            Text = "Warning: Loading this file will overwrite the interfaces current settings.\n",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.OrangeRed,
            Margin = new Thickness(0, 0, 0, 12)
        });

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Only the Apply button sets this. Cancel, Escape through IsCancel, or closing the window
        // all lead to null.
        bool confirmed = false;

        var applyButton = new Button
        {
            Content = "Apply",
            Width = 80,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };
        applyButton.Click += (s, e) => { confirmed = true; dialog.Close(); };

        var cancelButton = new Button { Content = "Cancel", Width = 80, IsCancel = true };
        cancelButton.Click += (s, e) => dialog.Close();

        buttonPanel.Children.Add(applyButton);
        buttonPanel.Children.Add(cancelButton);
        contentPanel.Children.Add(buttonPanel);

        // Blocks until the window closes.
        dialog.ShowDialog();
        return confirmed ? selectedPath : null;
    }

    /// <summary>
    /// Scans the program directory for .bbset files whose appID matches the
    /// currently loaded group. If found, asks the user whether to load one,
    /// and applies it silently if confirmed.
    /// Returns the base filename (without extension) of the loaded file, or null.
    /// </summary>
    public string CheckAndApplyStartupBbset()
    {
        // Searches only the application base folder, not its subfolders.
        string programFolder = AppDomain.CurrentDomain.BaseDirectory;
        string[] bbsetFiles;
        try
        {
            // A folder that cannot be listed means no startup file.
            bbsetFiles = Directory.GetFiles(programFolder, "*.bbset");
        }
        catch
        {
            return null;
        }

        // Find all files whose appID matches the loaded group
        var matchingFiles = bbsetFiles
            .Where(p => PeekAppIdFromBbsetFile(p) == _appID)
            .ToList();

        // Files with the wrong header, unreadable files and files for other app IDs peek as null
        // or as a different number, so they are left out.
        if (matchingFiles.Count == 0) return null;

        string selectedFile = ShowStartupBbsetDialog(matchingFiles);
        // Declining the dialog loads nothing.
        if (selectedFile == null) return null;

        try
        {
            // Returns the chosen name only when loading succeeds. A failure shows a warning with
            // the file name and the message, and returns null.
            LoadSettingsFromPath(selectedFile);
            return System.IO.Path.GetFileNameWithoutExtension(selectedFile);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Failed to load settings:\n" + System.IO.Path.GetFileName(selectedFile) + "\n\n" + ex.Message,
                "Load Settings Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }
    }
}
