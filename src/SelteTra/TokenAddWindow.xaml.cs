using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SelteTra
{
    /// <summary>
    /// "Add function code" dialog.
    /// </summary>
    public partial class TokenAddWindow : Window
    {
        private readonly TokenScheme _scheme;

        private static readonly Brush OkBrush      = new SolidColorBrush(Color.FromRgb(0x6A, 0xC2, 0x6A));
        private static readonly Brush FailBrush    = new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x60));
        private static readonly Brush NeutralBrush = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
        private static readonly Brush WarnBrush    = new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x00));
        private static readonly Brush IdleBorder   = new SolidColorBrush(Color.FromRgb(0x44, 0x44, 0x44));

        /// <summary>Valid and consistent token, or null on Cancel.</summary>
        public TokenSlot Result { get; private set; }

        public TokenAddWindow(TokenScheme scheme)
        {
            InitializeComponent();
            _scheme = scheme;

            // The VIN box takes only characters that can actually appear in a VIN.
            txtVin.PreviewTextInput += (s, e) =>
                e.Handled = !e.Text.All(c => TokenCodec.IsVin8Char(char.ToUpperInvariant(c)));

            // The code takes letters, digits, spaces, dashes and dots and nothing else.
            txtCode.PreviewTextInput += (s, e) =>
                e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, @"^[0-9A-Za-z \-\.]+$");

            SelectAllOnFocus(txtVin);
            SelectAllOnFocus(txtCode);

            txtVin.TextChanged  += (s, e) => Validate();
            txtCode.TextChanged += (s, e) => Validate();

            // Focus is set after loading, once the window can take it.
            Loaded += (s, e) => txtCode.Focus();

            // Runs once so the dialog opens with the VIN field, message and disabled OK already in
            // their starting state.
            Validate();
        }

        /// <summary>Select the whole box on keyboard focus - an 8-character VIN is easier
        /// to replace than to edit in place.</summary>
        private static void SelectAllOnFocus(TextBox textBox)
        {
            textBox.GotKeyboardFocus += (s, e) => ((TextBox)s).SelectAll();
        }

        /// <summary>Recomputes the result from the two fields.</summary>
        private TokenSlot Validate()
        {
            // Disabled first so every early return leaves OK off; only the fully checked path at
            // the end turns it back on.
            btnOk.IsEnabled = false;

            TokenEntry entry;
            string parseError;
            bool parsed = TokenCodec.TryParseEntry(txtCode.Text, out entry, out parseError);

            // A license carries its own context, so it needs no VIN.
            bool needsVin = !parsed || !entry.IsLicense;
            // While the code does not parse, the VIN field stays visible.
            ShowVinField(needsVin);

            if (!parsed)
            {
                SetResult(null, parseError, NeutralBrush);
                return null;
            }

            string context;
            if (entry.IsLicense)
            {
                // A license takes its context from the code itself, not from the VIN box.
                context = entry.Context;   // canonical license key
            }
            else
            {
                string vinError;
                if (!TokenCodec.TryNormalizeVin8(txtVin.Text, out context, out vinError))
                {
                    // An empty VIN gets a plain prompt instead of the normalizer's error.
                    SetResult(null, string.IsNullOrWhiteSpace(txtVin.Text) ? "Enter the VIN." : vinError, NeutralBrush);
                    return null;
                }
            }

            // The code and its check digits must be consistent with the context.
            if (!TokenCodec.TypoCheckContext(entry.FunctionId, context, entry.Code))
            {
                SetResult(null, entry.IsLicense
                    ? "Check digits do not match.\nThe license code was not entered correctly."
                    : "Check digits do not match.\nThe code or the VIN is not what this code was issued for.",
                    FailBrush);
                return null;
            }

            var slot = new TokenSlot
            {
                FunctionId = entry.FunctionId,
                Version    = entry.Version,
                Context    = context,
                Code       = entry.Code
            };

            // With no scheme every function counts as unknown, yet the code is still accepted with
            // a warning. The id shows as four hex digits, e.g. 0x1A gives "0x001A".
            bool known = _scheme != null && _scheme.Functions.Any(f => f.Id == entry.FunctionId);
            string functionName = known
                ? _scheme.NameFor(entry.FunctionId)
                : string.Format("Unknown function (0x{0:X4})", entry.FunctionId);

            if (!known)
            {
                SetResult(functionName,
                    "The code checks out, but this software does not use this function.",
                    WarnBrush);
            }
            else if (entry.IsLicense)
            {
                SetResult(functionName,
                    string.Format("License {0} for {1} vehicle(s).\n", entry.Context, entry.LicenseUses)
                    + "It works only on this module, and the module counts each vehicle it codes.",
                    OkBrush);
            }
            else
            {
                SetResult(functionName, "Code checks out for VIN " + context + ".", OkBrush);
            }

            btnOk.IsEnabled = true;
            return slot;
        }

        /// <summary>A license carries its own identifier and is used on any VIN, so the
        /// field makes no sense there - and asking for one would invite a wrong answer.</summary>
        private void ShowVinField(bool show)
        {
            var visibility = show ? Visibility.Visible : Visibility.Collapsed;
            lblVinLabel.Visibility = visibility;
            txtVin.Visibility       = visibility;
            lblVinHint.Visibility   = visibility;
        }

        /// <summary>Writes the status box: the function found, and the verdict below it.</summary>
        private void SetResult(string functionName, string message, Brush brush)
        {
            if (functionName == null)
            {
                lblFunction.Text = string.Empty;
                lblFunction.Visibility = Visibility.Collapsed;
            }
            else
            {
                lblFunction.Text = functionName;
                lblFunction.Foreground = brush;
                lblFunction.Visibility = Visibility.Visible;
            }

            lblValidation.Text = message;
            // When a function name is shown it takes the colour and the verdict goes gray;
            // otherwise the verdict carries the colour.
            lblValidation.Foreground = functionName == null ? brush : NeutralBrush;
            // A neutral state gets the darker idle border.
            pnlValidation.BorderBrush = brush == NeutralBrush ? IdleBorder : brush;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            // Checks again rather than trusting the button state, so Result always matches the
            // current text; on failure the dialog stays open.
            var slot = Validate();
            if (slot == null) return;
            Result = slot;
            DialogResult = true;
            Close();
        }
    }
}
