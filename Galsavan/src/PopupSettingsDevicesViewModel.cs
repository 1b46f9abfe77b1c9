/*
 * Backs a settings popup for printing and barcode-scanner setup. The constructor loads the saved
 * values from Config.Printer and Config.Scanner into bindable properties. Five printer groups
 * (Insured, Private, Green, Narcotic, Thalidomide) each hold a printer name, top and left offsets,
 * paper source, orientation, paper size and copy count. Setting a group's printer name reloads its
 * paper source and size lists from System.Drawing.Printing, so the name must be set before a
 * source or size is picked from those lists. ScannerCommand drives scanner registration:
 * RawInput_KeyPressed collects keystrokes and device names, and a dispatcher timer validates the
 * result once input goes quiet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using ObnoNix.Models;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.IO.Interop;
using ZalvoVel.IO.Interop.RawInput;
using ZalvoVel.Threading;
using ZalvoVel.UI;
using ValbeRia.Printing;

namespace Galsavan
{
    public sealed class PopupSettingsDevicesViewModel : ViewModelBase
    {
        /// <summary>
        /// The popup passed to the constructor; registration uses it to move keyboard focus to
        /// txtScannerInput.
        /// </summary>
        public PopupSettingsDevices View { get; private set; }

        /// <summary>
        /// The string parameter selects the action in ScannerCommand_Execute, and any unknown value
        /// throws ArgumentException there.
        /// </summary>
        public Command<string> ScannerCommand => RegisterCommand(() => ScannerCommand, () =>
        {
            return new Command<string>(ScannerCommand_Execute);
        });

        /// <summary>
        /// Tracks Shift on raw-input devices so that later key-downs are turned into shifted
        /// characters by AsString.
        /// </summary>
        private bool IsRawInputShiftKeyPressed;
        /// <summary>
        /// Text collected during one registration; reset to null at its start and built up by
        /// appending on each key-down.
        /// </summary>
        private string RawInputString;
        /// <summary>
        /// Distinct device names that sent keys during the current registration; a new list is made
        /// before the handler is subscribed, so the handler always has a list to add to.
        /// </summary>
        private List<string> RawInputDevices;
        /// <summary>
        /// DateTime.MinValue means no key has arrived yet, which stops the timer from finishing
        /// before the scan starts.
        /// </summary>
        private DateTime RawInputLastKeyPress;

        private bool _IsRegisteringScanner;
        /// <summary>
        /// True only between the start of RegisterScanner and CancelRegistration;
        /// CancelRegistration checks it so its unsubscribe and cancel steps run once per
        /// registration.
        /// </summary>
        public bool IsRegisteringScanner
        {
            get { return _IsRegisteringScanner; }
            set { Set(ref _IsRegisteringScanner, value); }
        }

        private bool _IsScannerInProgress;
        /// <summary>
        /// Set true by the first keystroke from a device during registration and reset to false
        /// when a new registration starts.
        /// </summary>
        public bool IsScannerInProgress
        {
            get { return _IsScannerInProgress; }
            set { Set(ref _IsScannerInProgress, value); }
        }

        private bool _IsScanningCanceled;
        /// <summary>
        /// Set by CancelRegistration; the registration timer checks it on each tick and stops
        /// itself when it is true.
        /// </summary>
        public bool IsScanningCanceled
        {
            get { return _IsScanningCanceled; }
            set { Set(ref _IsScanningCanceled, value); }
        }

        /// <summary>
        /// Builds a new array of installed printer names on every read.
        /// </summary>
        public string[] AllPrinters => PrinterSettings.InstalledPrinters.ToArray<string>();

        private bool _EnablePrinting;
        public bool EnablePrinting
        {
            get { return _EnablePrinting; }
            set { Set(ref _EnablePrinting, value); }
        }

        private string _InsuredPrinter;
        public string InsuredPrinter
        {
            get { return _InsuredPrinter; }
            // The paper lists are replaced before the name is stored, so they already match the
            // new printer when its change is raised. The selected source and size are not cleared
            // here.
            set
            {
                InsuredPaperSources = GetPaperSources(value);
                InsuredPaperSizes = GetPaperSizes(value);

                Set(ref _InsuredPrinter, value);
            }
        }

        /// <summary>
        /// Nullable so an empty field can be shown; the constructor maps a saved 0 to null, and
        /// every other group's Top and Left follow the same rule.
        /// </summary>
        private int? _InsuredTop;
        public int? InsuredTop
        {
            get { return _InsuredTop; }
            set { Set(ref _InsuredTop, value); }
        }

        private int? _InsuredLeft;
        public int? InsuredLeft
        {
            get { return _InsuredLeft; }
            set { Set(ref _InsuredLeft, value); }
        }

        /// <summary>
        /// Chosen from InsuredPaperSources; the constructor matches the saved RawKind against that
        /// list.
        /// </summary>
        private PaperSource _InsuredPaperSource;
        public PaperSource InsuredPaperSource
        {
            get { return _InsuredPaperSource; }
            set { Set(ref _InsuredPaperSource, value); }
        }

        private PaperSource[] _InsuredPaperSources;
        public PaperSource[] InsuredPaperSources
        {
            get { return _InsuredPaperSources; }
            set { Set(ref _InsuredPaperSources, value); }
        }

        private PaperOrientation _InsuredPaperOrientation;
        public PaperOrientation InsuredPaperOrientation
        {
            get { return _InsuredPaperOrientation; }
            set { Set(ref _InsuredPaperOrientation, value); }
        }

        private PaperSize[] _InsuredPaperSizes;
        public PaperSize[] InsuredPaperSizes
        {
            get { return _InsuredPaperSizes; }
            set { Set(ref _InsuredPaperSizes, value); }
        }

        private PaperSize _InsuredPaperSize;
        public PaperSize InsuredPaperSize
        {
            get { return _InsuredPaperSize; }
            set { Set(ref _InsuredPaperSize, value); }
        }

        private int? _InsuredNumberOfCopies;
        public int? InsuredNumberOfCopies
        {
            get { return _InsuredNumberOfCopies; }
            set { Set(ref _InsuredNumberOfCopies, value); }
        }

        private string _PrivatePrinter;
        public string PrivatePrinter
        {
            get { return _PrivatePrinter; }
            // Same sequence as InsuredPrinter: reload this group's sources and sizes, then store
            // the name.
            set
            {
                PrivatePaperSources = GetPaperSources(value);
                PrivatePaperSizes = GetPaperSizes(value);

                Set(ref _PrivatePrinter, value);
            }
        }

        private int? _PrivateTop;
        public int? PrivateTop
        {
            get { return _PrivateTop; }
            set { Set(ref _PrivateTop, value); }
        }

        private int? _PrivateLeft;
        public int? PrivateLeft
        {
            get { return _PrivateLeft; }
            set { Set(ref _PrivateLeft, value); }
        }

        private PaperSource _PrivatePaperSource;
        public PaperSource PrivatePaperSource
        {
            get { return _PrivatePaperSource; }
            set { Set(ref _PrivatePaperSource, value); }
        }

        private PaperSource[] _PrivatePaperSources;
        public PaperSource[] PrivatePaperSources
        {
            get { return _PrivatePaperSources; }
            set { Set(ref _PrivatePaperSources, value); }
        }

        private PaperOrientation _PrivatePaperOrientation;
        public PaperOrientation PrivatePaperOrientation
        {
            get { return _PrivatePaperOrientation; }
            set { Set(ref _PrivatePaperOrientation, value); }
        }

        private PaperSize[] _PrivatePaperSizes;
        public PaperSize[] PrivatePaperSizes
        {
            get { return _PrivatePaperSizes; }
            set { Set(ref _PrivatePaperSizes, value); }
        }

        private PaperSize _PrivatePaperSize;
        public PaperSize PrivatePaperSize
        {
            get { return _PrivatePaperSize; }
            set { Set(ref _PrivatePaperSize, value); }
        }

        private int? _PrivateNumberOfCopies;
        public int? PrivateNumberOfCopies
        {
            get { return _PrivateNumberOfCopies; }
            set { Set(ref _PrivateNumberOfCopies, value); }
        }

        private string _GreenPrinter;
        public string GreenPrinter
        {
            get { return _GreenPrinter; }
            // Same sequence as InsuredPrinter, for the Green group's lists.
            set
            {
                GreenPaperSources = GetPaperSources(value);
                GreenPaperSizes = GetPaperSizes(value);

                Set(ref _GreenPrinter, value);
            }
        }

        private int? _GreenTop;
        public int? GreenTop
        {
            get { return _GreenTop; }
            set { Set(ref _GreenTop, value); }
        }

        private int? _GreenLeft;
        public int? GreenLeft
        {
            get { return _GreenLeft; }
            set { Set(ref _GreenLeft, value); }
        }

        private PaperSource _GreenPaperSource;
        public PaperSource GreenPaperSource
        {
            get { return _GreenPaperSource; }
            set { Set(ref _GreenPaperSource, value); }
        }

        private PaperSource[] _GreenPaperSources;
        public PaperSource[] GreenPaperSources
        {
            get { return _GreenPaperSources; }
            set { Set(ref _GreenPaperSources, value); }
        }

        private PaperOrientation _GreenPaperOrientation;
        public PaperOrientation GreenPaperOrientation
        {
            get { return _GreenPaperOrientation; }
            set { Set(ref _GreenPaperOrientation, value); }
        }

        private PaperSize[] _GreenPaperSizes;
        public PaperSize[] GreenPaperSizes
        {
            get { return _GreenPaperSizes; }
            set { Set(ref _GreenPaperSizes, value); }
        }

        private PaperSize _GreenPaperSize;
        public PaperSize GreenPaperSize
        {
            get { return _GreenPaperSize; }
            set { Set(ref _GreenPaperSize, value); }
        }

        private int? _GreenNumberOfCopies;
        public int? GreenNumberOfCopies
        {
            get { return _GreenNumberOfCopies; }
            set { Set(ref _GreenNumberOfCopies, value); }
        }

        private string _NarcoticPrinter;
        public string NarcoticPrinter
        {
            get { return _NarcoticPrinter; }
            // Same sequence as InsuredPrinter, for the Narcotic group's lists.
            set
            {
                NarcoticPaperSources = GetPaperSources(value);
                NarcoticPaperSizes = GetPaperSizes(value);

                Set(ref _NarcoticPrinter, value);
            }
        }

        private int? _NarcoticTop;
        public int? NarcoticTop
        {
            get { return _NarcoticTop; }
            set { Set(ref _NarcoticTop, value); }
        }

        private int? _NarcoticLeft;
        public int? NarcoticLeft
        {
            get { return _NarcoticLeft; }
            set { Set(ref _NarcoticLeft, value); }
        }

        private PaperSource _NarcoticPaperSource;
        public PaperSource NarcoticPaperSource
        {
            get { return _NarcoticPaperSource; }
            set { Set(ref _NarcoticPaperSource, value); }
        }

        private PaperSource[] _NarcoticPaperSources;
        public PaperSource[] NarcoticPaperSources
        {
            get { return _NarcoticPaperSources; }
            set { Set(ref _NarcoticPaperSources, value); }
        }

        private PaperOrientation _NarcoticPaperOrientation;
        public PaperOrientation NarcoticPaperOrientation
        {
            get { return _NarcoticPaperOrientation; }
            set { Set(ref _NarcoticPaperOrientation, value); }
        }

        private PaperSize[] _NarcoticPaperSizes;
        public PaperSize[] NarcoticPaperSizes
        {
            get { return _NarcoticPaperSizes; }
            set { Set(ref _NarcoticPaperSizes, value); }
        }

        private PaperSize _NarcoticPaperSize;
        public PaperSize NarcoticPaperSize
        {
            get { return _NarcoticPaperSize; }
            set { Set(ref _NarcoticPaperSize, value); }
        }

        private int? _NarcoticNumberOfCopies;
        public int? NarcoticNumberOfCopies
        {
            get { return _NarcoticNumberOfCopies; }
            set { Set(ref _NarcoticNumberOfCopies, value); }
        }

        private string _ThalidomidePrinter;
        public string ThalidomidePrinter
        {
            get { return _ThalidomidePrinter; }
            // Same sequence as InsuredPrinter, for the Thalidomide group's lists.
            set
            {
                ThalidomidePaperSources = GetPaperSources(value);
                ThalidomidePaperSizes = GetPaperSizes(value);

                Set(ref _ThalidomidePrinter, value);
            }
        }

        private int? _ThalidomideTop;
        public int? ThalidomideTop
        {
            get { return _ThalidomideTop; }
            set { Set(ref _ThalidomideTop, value); }
        }

        private int? _ThalidomideLeft;
        public int? ThalidomideLeft
        {
            get { return _ThalidomideLeft; }
            set { Set(ref _ThalidomideLeft, value); }
        }

        private PaperSource _ThalidomidePaperSource;
        public PaperSource ThalidomidePaperSource
        {
            get { return _ThalidomidePaperSource; }
            set { Set(ref _ThalidomidePaperSource, value); }
        }

        private PaperSource[] _ThalidomidePaperSources;
        public PaperSource[] ThalidomidePaperSources
        {
            get { return _ThalidomidePaperSources; }
            set { Set(ref _ThalidomidePaperSources, value); }
        }

        private PaperOrientation _ThalidomidePaperOrientation;
        public PaperOrientation ThalidomidePaperOrientation
        {
            get { return _ThalidomidePaperOrientation; }
            set { Set(ref _ThalidomidePaperOrientation, value); }
        }

        private PaperSize[] _ThalidomidePaperSizes;
        public PaperSize[] ThalidomidePaperSizes
        {
            get { return _ThalidomidePaperSizes; }
            set { Set(ref _ThalidomidePaperSizes, value); }
        }

        private PaperSize _ThalidomidePaperSize;
        public PaperSize ThalidomidePaperSize
        {
            get { return _ThalidomidePaperSize; }
            set { Set(ref _ThalidomidePaperSize, value); }
        }

        private int? _ThalidomideNumberOfCopies;
        public int? ThalidomideNumberOfCopies
        {
            get { return _ThalidomideNumberOfCopies; }
            set { Set(ref _ThalidomideNumberOfCopies, value); }
        }

        // The scanner names this popup has seen: the saved one and each one registered since.
        public ObservableCollection<string> ScannerNames { get; } = new();

        private string _ScannerName;
        public string ScannerName
        {
            get { return _ScannerName; }
            // Adds a new non-null name to ScannerNames before storing it, so the bound list
            // already holds the selection. Null (from Remove) leaves the list as it is, and
            // assigning "manual" twice adds it only once.
            set
            {
                if (value != null && !ScannerNames.Contains(value)) ScannerNames.Add(value);
                Set(ref _ScannerName, value);
            }
        }

        private bool _IsManualScanningEnabled;
        public bool IsManualScanningEnabled
        {
            get { return _IsManualScanningEnabled; }
            set { Set(ref _IsManualScanningEnabled, value); }
        }

        private bool _IsClipboardScanningEnabled;
        public bool IsClipboardScanningEnabled
        {
            get { return _IsClipboardScanningEnabled; }
            set { Set(ref _IsClipboardScanningEnabled, value); }
        }

        /// <summary>
        /// Read through to App on each get; not stored here.
        /// </summary>
        public bool IsData4Care => App.IsData4Care;
        public bool IsData4Doc => App.IsData4Doc;

        /// <summary>
        /// Each group's printer is assigned before its source and size, because the printer setter
        /// fills the lists that the FirstOrDefault lookups search. If the saved RawKind is not in
        /// the new printer's list, the selection becomes null.
        /// </summary>
        public PopupSettingsDevicesViewModel(PopupSettingsDevices view)
        {
            View = view;

            EnablePrinting = Config.Printer.EnablePrinting;

            InsuredPrinter = Config.Printer.InsuredPrinter;
            // For example, a saved offset of 12 stays 12, while a saved 0 becomes null and shows
            // as an empty field.
            InsuredTop = Config.Printer.InsuredTop != 0 ? (int?)Config.Printer.InsuredTop : null;
            InsuredLeft = Config.Printer.InsuredLeft != 0 ? (int?)Config.Printer.InsuredLeft : null;
            InsuredPaperSource = InsuredPaperSources.FirstOrDefault(p => p.RawKind == Config.Printer.InsuredPaperSourceRawKind);
            InsuredPaperOrientation = Config.Printer.InsuredPaperOrientation;
            InsuredPaperSize = InsuredPaperSizes.FirstOrDefault(p => p.RawKind == Config.Printer.InsuredPaperSizeRawKind);
            InsuredNumberOfCopies = Config.Printer.InsuredNumberOfCopies;

            PrivatePrinter = Config.Printer.PrivatePrinter;
            PrivateTop = Config.Printer.PrivateTop != 0 ? (int?)Config.Printer.PrivateTop : null;
            PrivateLeft = Config.Printer.PrivateLeft != 0 ? (int?)Config.Printer.PrivateLeft : null;
            PrivatePaperSource = PrivatePaperSources.FirstOrDefault(p => p.RawKind == Config.Printer.PrivatePaperSourceRawKind);
            PrivatePaperOrientation = Config.Printer.PrivatePaperOrientation;
            PrivatePaperSize = PrivatePaperSizes.FirstOrDefault(p => p.RawKind == Config.Printer.PrivatePaperSizeRawKind);
            PrivateNumberOfCopies = Config.Printer.PrivateNumberOfCopies;

            GreenPrinter = Config.Printer.GreenPrinter;
            GreenTop = Config.Printer.GreenTop != 0 ? (int?)Config.Printer.GreenTop : null;
            GreenLeft = Config.Printer.GreenLeft != 0 ? (int?)Config.Printer.GreenLeft : null;
            GreenPaperSource = GreenPaperSources.FirstOrDefault(p => p.RawKind == Config.Printer.GreenPaperSourceRawKind);
            GreenPaperOrientation = Config.Printer.GreenPaperOrientation;
            GreenPaperSize = GreenPaperSizes.FirstOrDefault(p => p.RawKind == Config.Printer.GreenPaperSizeRawKind);
            GreenNumberOfCopies = Config.Printer.GreenNumberOfCopies;

            NarcoticPrinter = Config.Printer.NarcoticPrinter;
            NarcoticTop = Config.Printer.NarcoticTop != 0 ? (int?)Config.Printer.NarcoticTop : null;
            NarcoticLeft = Config.Printer.NarcoticLeft != 0 ? (int?)Config.Printer.NarcoticLeft : null;
            NarcoticPaperSource = NarcoticPaperSources.FirstOrDefault(p => p.RawKind == Config.Printer.NarcoticPaperSourceRawKind);
            NarcoticPaperOrientation = Config.Printer.NarcoticPaperOrientation;
            NarcoticPaperSize = NarcoticPaperSizes.FirstOrDefault(p => p.RawKind == Config.Printer.NarcoticPaperSizeRawKind);
            NarcoticNumberOfCopies = Config.Printer.NarcoticNumberOfCopies;

            ThalidomidePrinter = Config.Printer.ThalidomidePrinter;
            ThalidomideTop = Config.Printer.ThalidomideTop != 0 ? (int?)Config.Printer.ThalidomideTop : null;
            ThalidomideLeft = Config.Printer.ThalidomideLeft != 0 ? (int?)Config.Printer.ThalidomideLeft : null;
            ThalidomidePaperSource = ThalidomidePaperSources.FirstOrDefault(p => p.RawKind == Config.Printer.ThalidomidePaperSourceRawKind);
            ThalidomidePaperOrientation = Config.Printer.ThalidomidePaperOrientation;
            ThalidomidePaperSize = ThalidomidePaperSizes.FirstOrDefault(p => p.RawKind == Config.Printer.ThalidomidePaperSizeRawKind);
            ThalidomideNumberOfCopies = Config.Printer.ThalidomideNumberOfCopies;

            // A null setting stays null through ?. and is not added to ScannerNames. Otherwise the
            // value goes through ToNullIfEmptyOrWhiteSpace before the setter sees it.
            ScannerName = Config.Scanner.ScannerName?.ToNullIfEmptyOrWhiteSpace();
            IsManualScanningEnabled = Config.Scanner.IsManualScanningEnabled;
            IsClipboardScanningEnabled = Config.Scanner.IsClipboardScanningEnabled;
        }

        /// <summary>
        /// RegisterScanner, the two manual modes and Remove all return early. Only
        /// CancelRegistration breaks out to the final line that clears App.IsRawInputPaused, so the
        /// pause set by RegisterScanner lasts until a cancellation, and that cancellation can come
        /// from the timer itself.
        /// </summary>
        private void ScannerCommand_Execute(string parameter)
        {
            switch (parameter)
            {
                case "RegisterScanner":
                {
                    // Clear every piece of state from any earlier attempt so a new registration
                    // starts with no text, no devices and no flags.
                    IsRawInputShiftKeyPressed = false;
                    RawInputString = null;
                    RawInputDevices = new();
                    IsRegisteringScanner = true;
                    IsScannerInProgress = false;
                    IsScanningCanceled = false;

                    // Sets the app-wide pause flag before listening; the flag stays true until
                    // CancelRegistration clears it.
                    App.IsRawInputPaused = true;
                    // Paired with the unsubscribe in CancelRegistration, which runs both on
                    // timeout and on a user cancel.
                    App.RawInput.KeyPressed += RawInput_KeyPressed;
                    View.txtScannerInput.Focus();

                    RawInputLastKeyPress = DateTime.MinValue;
                    // Declared first and assigned next so the tick lambda can capture the variable
                    // and stop its own timer.
                    DispatcherTimer timer = null;
                    // Ticks every 100 ms on the dispatcher, so the checks and dialogs below run on
                    // the UI thread.
                    timer = ThreadFactory.StartDispatcherTimer(() =>
                    {
                        // A cancel from outside stops the timer on its next tick and skips
                        // validation.
                        if (IsScanningCanceled)
                        {
                            timer.Stop();
                            return;
                        }
                                        
                        // The scan counts as finished once a key has arrived and more than 500 ms
                        // have passed since the last one. With a last key at 0 ms, a tick at 450
                        // ms waits and a tick at 550 ms finishes, so the end is detected 500–600
                        // ms after the last key.
                        if (RawInputLastKeyPress != DateTime.MinValue && DateTime.Now - RawInputLastKeyPress > TimeSpan.FromMilliseconds(500))
                        {
                            // Runs the cancel path first: it unsubscribes the handler, sets
                            // IsScanningCanceled and clears the raw-input pause. The timer is
                            // stopped before any dialog appears.
                            ScannerCommand.Execute("CancelRegistration");
                            timer.Stop();

                            // Turns null into an empty string so the StartsWith and EndsWith
                            // checks below cannot throw.
                            RawInputString = (RawInputString ?? string.Empty).Trim();

                            // The checks run in order. The first failure shows a warning and
                            // returns, which leaves the earlier ScannerName unchanged.
                            if (RawInputDevices.None())
                            {
                                Dialog.Warning("Scanner Registrierung", "Es wurden keine Eingaben erkannt.\r\nBitte versuchen Sie es erneut.");
                                return;
                            }
                            else if (RawInputDevices.Count > 1)
                            {
                                // More than one distinct device name was seen, for example the
                                // scanner plus a keyboard typing during the scan.
                                Dialog.Warning("Scanner Registrierung", "Es wurden Eingaben von mehreren Geräten erkannt.\r\nBitte verwenden Sie nicht die Tastatur, während der Scanner registriert wird.");
                                return;
                            }
                            else if (!RawInputString.StartsWith("<mp ", StringComparison.OrdinalIgnoreCase) || !RawInputString.EndsWith("</mp>", StringComparison.OrdinalIgnoreCase))
                            {
                                // The trimmed text must start with "<mp " and end with "</mp>",
                                // ignoring case. For example, "<MP v=...>...</Mp>" passes, but a
                                // plain product code does not.
                                Dialog.Warning("Scanner Registrierung", "Der gescannte Barcode scheint kein Medikationsplan zu sein.\r\nBitte versuchen Sie es erneut.");
                                return;
                            }
                            else
                            {
                                // Exactly one device was seen, so its name becomes ScannerName,
                                // and the setter adds it to ScannerNames. The manual and clipboard
                                // flags are not changed here.
                                ScannerName = RawInputDevices.First();
                            }
                        }
                    }, TimeSpan.FromMilliseconds(100));
                    return;
                }                    
                case "RegisterScannerManual":
                {
                    // Uses the literal name "manual" for keyboard entry and turns clipboard
                    // scanning off.
                    ScannerName = "manual";
                    IsManualScanningEnabled = true;
                    IsClipboardScanningEnabled = false;
                    return;
                }
                case "RegisterScannerClipboard":
                {
                    // Uses the same "manual" name as RegisterScannerManual and differs only in
                    // turning clipboard scanning on.
                    ScannerName = "manual";
                    IsManualScanningEnabled = true;
                    IsClipboardScanningEnabled = true;
                    return;
                }
                case "Remove":
                {
                    // Clears the selection and both modes; names already in ScannerNames stay
                    // listed.
                    ScannerName = null;
                    IsManualScanningEnabled = false;
                    IsClipboardScanningEnabled = false;
                    return;
                }
                case "CancelRegistration":
                {   
                    // A second cancel, or a cancel when no registration is running, skips these
                    // steps but still reaches the unpause below.
                    if (IsRegisteringScanner)
                    {
                        IsRegisteringScanner = false;
                        App.RawInput.KeyPressed -= RawInput_KeyPressed;
                        IsScanningCanceled = true;
                    }                    
                    break;
                }
                default:
                {
                    // Any parameter not handled above ends here, including null.
                    throw new ArgumentException("'" + parameter + "' is not a valid parameter.");
                }
            }

            // Reached only from CancelRegistration, so it ends the pause that RegisterScanner
            // started.
            App.IsRawInputPaused = false;
        }

        /// <summary>
        /// Handles keys only while subscribed during registration. Events with a zero DeviceHandle
        /// are ignored; every other event updates the quiet-time clock, the Shift state, the text
        /// and the device list.
        /// </summary>
        private void RawInput_KeyPressed(object sender, RawKeyEventArgs e)
        {
            if (e.DeviceHandle != IntPtr.Zero)
            {
                // Each accepted key pushes back the 500 ms quiet window that the registration
                // timer waits for.
                RawInputLastKeyPress = DateTime.Now;
                IsScannerInProgress = true;

                if (e.VKey == Virtual_Key.VK_SHIFT)
                {
                    // Shift down sets the flag and Shift up clears it, so it applies to the
                    // key-downs between them.
                    IsRawInputShiftKeyPressed = e.Message == Window_Messages.WM_KEYDOWN;
                }

                if (e.Message == Window_Messages.WM_KEYDOWN)
                {
                    // Only key-downs add text, so each key counts once. Appending to a null string
                    // starts the text with the first character.
                    RawInputString += e.AsString(IsRawInputShiftKeyPressed);
                }

                // Duplicates are skipped, so Count is the number of distinct devices the timer
                // checks.
                if (!RawInputDevices.Contains(e.DeviceName))
                {
                    RawInputDevices.Add(e.DeviceName);
                }
            }
        }

        /// <summary>
        /// Makes a PrintDocument for the named printer and copies that printer's paper source
        /// collection into an array for binding.
        /// </summary>
        private static PaperSource[] GetPaperSources(string printerName)
        {
            var document = new PrintDocument() { PrinterSettings = new() { PrinterName = printerName } };
            return document.PrinterSettings.PaperSources.ToArray<PaperSource>();
        }

        /// <summary>
        /// Same approach as GetPaperSources, but returns the printer's paper size collection.
        /// </summary>
        private static PaperSize[] GetPaperSizes(string printerName)
        {
            var document = new PrintDocument() { PrinterSettings = new() { PrinterName = printerName } };
            return document.PrinterSettings.PaperSizes.ToArray<PaperSize>();
        }
    }
}
