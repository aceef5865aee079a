using System.Windows;

namespace SelteTra
{
    /// <summary>
    /// Usage readout of a multi-vehicle license, or of the module's counter alone when no license
    /// is held.
    /// </summary>
    public partial class LicenseDetailsWindow : Window
    {
        public LicenseDetailsWindow(TokenSlot? license, LicenseUsage? usage, TokenScheme scheme)
        {
            InitializeComponent();

            if (license == null)
            {
                lblTitle.Text = "License counter in the module";
                lblDetails.Text = $"License block : {usage?.Block}\nVehicles left : {usage?.Remaining} of {usage?.Total}";
                return;
            }

            // The counter only speaks for the license it belongs to; otherwise every use is left.
            string left = usage != null && usage.Matches(license)
                ? $"{usage.Remaining} of {usage.Total}"
                : $"{license.LicenseUses} of {license.LicenseUses}";
            lblTitle.Text = scheme.NameFor(license.FunctionId);
            lblDetails.Text = $"License block : {license.Context}\nSerial : {license.LicenseSerial}\n"
                + $"State : {(license.IsPaused ? "Paused" : "Active")}\nVehicles left : {left}";
        }
    }
}
