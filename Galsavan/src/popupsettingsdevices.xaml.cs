/*
 * Edits printer settings for five prescription kinds (insured, private, green, narcotic,
 * thalidomide) plus scanner options. OnSave copies view-model values into Config.Printer and
 * Config.Scanner, puts defaults in place of unset numbers, and closes. OnGetState yields the same
 * values in matching order. A scanner text box keeps keyboard focus and swallows key presses.
 * Closing the popup cancels any scanner registration still in progress.
 */
using System.Collections;
using System.Windows.Input;
using ZalvoVel.Extensions;

namespace Galsavan
{
    public partial class PopupSettingsDevices : EditPopupBase
    {
        public PopupSettingsDevicesViewModel ViewModel { get; private set; }

        public PopupSettingsDevices()
        {
            ViewModel = new PopupSettingsDevicesViewModel(this);

            InitializeComponent();

            // When App.IsData4Care is true, the popup opens on the second tab instead of the
            // first.
            if (App.IsData4Care) tabControl.SelectedIndex = 1;
        }

        /// <summary>
        /// As the Closed handler, this runs whether or not the settings were saved, so a pending
        /// scanner registration does not outlive the popup.
        /// </summary>
        private void PopupSettingsDevices_Closed(object sender, System.EventArgs e)
        {
            ViewModel.ScannerCommand.Execute("CancelRegistration");
        }

        /// <summary>
        /// Each key press is marked handled before the box's own key handling sees it.
        /// </summary>
        private void txtScannerInput_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Focus is taken back whenever the box loses it, so the box stays the keyboard target
        /// while the popup is open.
        /// </summary>
        private void txtScannerInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtScannerInput.Focus();
        }

        protected override void OnValidate()
        {
            cmbInsuredPrinter.Focus();
            btnSave.Focus();
        }

        protected override void OnSave()
        {
            // Printer
            Config.Printer.EnablePrinting = ViewModel.EnablePrinting;

            // All five printer blocks follow one pattern. The printer name passes through
            // ToNullIfEmptyOrWhiteSpace. A missing top or left offset becomes 0, and a missing
            // copy count becomes 1, so an empty InsuredNumberOfCopies is stored as 1. Paper source
            // and size are stored by RawKind, and that is null when nothing is selected. The
            // orientation is copied unchanged.
            Config.Printer.InsuredPrinter = ViewModel.InsuredPrinter.ToNullIfEmptyOrWhiteSpace();
            Config.Printer.InsuredTop = ViewModel.InsuredTop ?? 0;
            Config.Printer.InsuredLeft = ViewModel.InsuredLeft ?? 0;
            Config.Printer.InsuredPaperSourceRawKind = ViewModel.InsuredPaperSource?.RawKind;
            Config.Printer.InsuredPaperOrientation = ViewModel.InsuredPaperOrientation;
            Config.Printer.InsuredPaperSizeRawKind = ViewModel.InsuredPaperSize?.RawKind;
            Config.Printer.InsuredNumberOfCopies = ViewModel.InsuredNumberOfCopies ?? 1;

            Config.Printer.PrivatePrinter = ViewModel.PrivatePrinter.ToNullIfEmptyOrWhiteSpace();
            Config.Printer.PrivateTop = ViewModel.PrivateTop ?? 0;
            Config.Printer.PrivateLeft = ViewModel.PrivateLeft ?? 0;
            Config.Printer.PrivatePaperSourceRawKind = ViewModel.PrivatePaperSource?.RawKind;
            Config.Printer.PrivatePaperOrientation = ViewModel.PrivatePaperOrientation;
            Config.Printer.PrivatePaperSizeRawKind = ViewModel.PrivatePaperSize?.RawKind;
            Config.Printer.PrivateNumberOfCopies = ViewModel.PrivateNumberOfCopies ?? 1;

            Config.Printer.GreenPrinter = ViewModel.GreenPrinter.ToNullIfEmptyOrWhiteSpace();
            Config.Printer.GreenTop = ViewModel.GreenTop ?? 0;
            Config.Printer.GreenLeft = ViewModel.GreenLeft ?? 0;
            Config.Printer.GreenPaperSourceRawKind = ViewModel.GreenPaperSource?.RawKind;
            Config.Printer.GreenPaperOrientation = ViewModel.GreenPaperOrientation;
            Config.Printer.GreenPaperSizeRawKind = ViewModel.GreenPaperSize?.RawKind;
            Config.Printer.GreenNumberOfCopies = ViewModel.GreenNumberOfCopies ?? 1;

            Config.Printer.NarcoticPrinter = ViewModel.NarcoticPrinter.ToNullIfEmptyOrWhiteSpace();
            Config.Printer.NarcoticTop = ViewModel.NarcoticTop ?? 0;
            Config.Printer.NarcoticLeft = ViewModel.NarcoticLeft ?? 0;
            Config.Printer.NarcoticPaperSourceRawKind = ViewModel.NarcoticPaperSource?.RawKind;
            Config.Printer.NarcoticPaperOrientation = ViewModel.NarcoticPaperOrientation;
            Config.Printer.NarcoticPaperSizeRawKind = ViewModel.NarcoticPaperSize?.RawKind;
            Config.Printer.NarcoticNumberOfCopies = ViewModel.NarcoticNumberOfCopies ?? 1;

            Config.Printer.ThalidomidePrinter = ViewModel.ThalidomidePrinter.ToNullIfEmptyOrWhiteSpace();
            Config.Printer.ThalidomideTop = ViewModel.ThalidomideTop ?? 0;
            Config.Printer.ThalidomideLeft = ViewModel.ThalidomideLeft ?? 0;
            Config.Printer.ThalidomidePaperSourceRawKind = ViewModel.ThalidomidePaperSource?.RawKind;
            Config.Printer.ThalidomidePaperOrientation = ViewModel.ThalidomidePaperOrientation;
            Config.Printer.ThalidomidePaperSizeRawKind = ViewModel.ThalidomidePaperSize?.RawKind;
            Config.Printer.ThalidomideNumberOfCopies = ViewModel.ThalidomideNumberOfCopies ?? 1;

            // Scanner
            Config.Scanner.ScannerName = ViewModel.ScannerName?.ToNullIfEmptyOrWhiteSpace();
            // Both scanning switches are copied as plain booleans with no default.
            Config.Scanner.IsManualScanningEnabled = ViewModel.IsManualScanningEnabled;
            Config.Scanner.IsClipboardScanningEnabled = ViewModel.IsClipboardScanningEnabled;

            // Close comes only after every printer and scanner value has been written.
            Close();
        }

        /// <summary>
        /// The order follows OnSave block by block. Paper source and size are reduced to their
        /// RawKind numbers, as they are when stored, so the same selection yields the same value.
        /// </summary>
        protected override IEnumerable OnGetState()
        {
            // Printer
            yield return ViewModel.EnablePrinting;

            // Offsets and copy counts are yielded as the raw nullable view-model values, without
            // the 0 and 1 defaults that OnSave applies.
            yield return ViewModel.InsuredPrinter;
            yield return ViewModel.InsuredTop;
            yield return ViewModel.InsuredLeft;
            yield return ViewModel.InsuredPaperSource?.RawKind;
            yield return ViewModel.InsuredPaperOrientation;
            yield return ViewModel.InsuredPaperSize?.RawKind;
            yield return ViewModel.InsuredNumberOfCopies;

            yield return ViewModel.PrivatePrinter;
            yield return ViewModel.PrivateTop;
            yield return ViewModel.PrivateLeft;
            yield return ViewModel.PrivatePaperSource?.RawKind;
            yield return ViewModel.PrivatePaperOrientation;
            yield return ViewModel.PrivatePaperSize?.RawKind;
            yield return ViewModel.PrivateNumberOfCopies;

            yield return ViewModel.GreenPrinter;
            yield return ViewModel.GreenTop;
            yield return ViewModel.GreenLeft;
            yield return ViewModel.GreenPaperSource?.RawKind;
            yield return ViewModel.GreenPaperOrientation;
            yield return ViewModel.GreenPaperSize?.RawKind;
            yield return ViewModel.GreenNumberOfCopies;

            yield return ViewModel.NarcoticPrinter;
            yield return ViewModel.NarcoticTop;
            yield return ViewModel.NarcoticLeft;
            yield return ViewModel.NarcoticPaperSource?.RawKind;
            yield return ViewModel.NarcoticPaperOrientation;
            yield return ViewModel.NarcoticPaperSize?.RawKind;
            yield return ViewModel.NarcoticNumberOfCopies;

            yield return ViewModel.ThalidomidePrinter;
            yield return ViewModel.ThalidomideTop;
            yield return ViewModel.ThalidomideLeft;
            yield return ViewModel.ThalidomidePaperSource?.RawKind;
            yield return ViewModel.ThalidomidePaperOrientation;
            yield return ViewModel.ThalidomidePaperSize?.RawKind;
            yield return ViewModel.ThalidomideNumberOfCopies;

            // Scanner
            yield return ViewModel.ScannerName;
            yield return ViewModel.IsManualScanningEnabled;
            // This yields IsClipboardScanningEnabled, as OnSave stores it.
            yield return ViewModel.IsClipboardScanningEnabled;
        }
    }
}
