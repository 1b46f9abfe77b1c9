/*
 * Code-behind for the stamp settings popup, which edits a working copy of Config.Printer.Stamps
 * and writes it back only on a valid save. Each constructor loads the stamps into the view model
 * and picks a selected stamp. OnSave rejects blank names, then measures each stamp against 5.5 x
 * 3.5. A failed check shows a warning and leaves the popup open. Only when both checks pass does
 * it store the array, close the popup and raise the saved event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZalvoVel.Extensions;

namespace Galsavan
{
    public partial class PopupSettingsStamp : EditPopupBase
    {
        public PopupSettingsStampViewModel ViewModel { get; private set; }

        public PopupSettingsStamp()
        {
            ViewModel = new PopupSettingsStampViewModel(this);
            InitializeComponent();
            ViewModel.Stamps = Config.Printer.Stamps.ToObservableCollection();
            ViewModel.SelectedStamp = ViewModel.Stamps.FirstOrDefault();
        }

        /// <summary>
        /// Chaining to this() loads Stamps first. An unknown or null identifier falls back to the
        /// first stamp, and an empty list leaves the selection null.
        /// </summary>
        public PopupSettingsStamp(string selectedStampIdentifier) : this()
        {
            //set initial selected stamp by identifier, or default to first if not found
            ViewModel.SelectedStamp = ViewModel.Stamps.FirstOrDefault(s => s.Identifier == selectedStampIdentifier) ?? ViewModel.Stamps.FirstOrDefault();
        }

        /// <inheritdoc />
        protected override void OnSave()
        {
            // Check if any stamp in ViewModel.Stamps has only empty spaces in the Name
            bool hasInvalidStamp = ViewModel.Stamps.Any(stamp => stamp.Name.IsNullOrWhiteSpace());
            // Returning here skips saving and closing, so the user can correct the name.
            if (hasInvalidStamp)
            {
                Dialog.Warning("Stempel", "Name ist ein Pflichtfeld");
                return;
            }


            // check if the stamp with label ViewModel.Stamps exceeds the maximum size ofr 5.5cm x 3.5cm
            if (ExceedsMaxStampSize(out string stampName, out SizeF size))
            {
                // Sizes are rounded to one decimal for display, so a width of 6.23 shows as 6.2.
                Dialog.Warning("Stempel", $"Stempel '{stampName}' ist zu groß." +
                                            Environment.NewLine +
                                            $"Größe: {Math.Round(size.Width, 1)} x {Math.Round(size.Height, 1)} cm" +
                                            $"{Environment.NewLine}" +
                                            $"Maximale Größe: {5.5} x {3.5} cm");
                return;
            }

            // save settings
            Config.Printer.Stamps = ViewModel.Stamps.ToArray();
            

            // close popup
            Close();
            // Config.Printer.Stamps is already updated by the time the saved event is raised.
            RaiseSaved();
        }

        /// <inheritdoc />
        protected override IEnumerable OnGetState()
        {
            // Each list's count comes before its items, so stamps with different nesting cannot
            // flatten to the same sequence.
            yield return ViewModel.Stamps.Count;
            foreach (Stamp stamp in ViewModel.Stamps)
            {
                yield return stamp.Name;
                yield return stamp.Lanr;
                yield return stamp.Paragraphs.Count;
                foreach (StampParagraph paragraph in stamp.Paragraphs)
                {
                    yield return paragraph.Inlines.Count;
                    foreach (StampInline inline in paragraph.Inlines)
                    {
                        yield return inline.Text;
                        yield return inline.FontFamily;
                        yield return inline.FontSize;
                        yield return inline.Bold;
                        yield return inline.Italic;
                        yield return inline.Underline;
                    }
                }
            }
        }

        /// <summary>
        /// Checks each <see cref="Stamp"/> if it fits onto the prescription format 5.5cm x 3.5cm
        /// </summary>
        private bool ExceedsMaxStampSize(out string stampName, out SizeF size)
        {
            // One PDF document is shared as the measuring context for all stamps.
            ValbeRia.Printing.PdfPrintDocument pdfDocument = new ValbeRia.Printing.PdfPrintDocument();
            foreach (Stamp stamp in ViewModel.Stamps)
            {
                size = stamp.Measure(pdfDocument);
                // The comparison is strict, so a stamp measuring exactly 5.5 x 3.5 passes.
                // Checking stops at the first oversized stamp in list order, and only that stamp
                // is reported.
                if (size.Width > 5.5 || size.Height > 3.5)
                {
                    //stamp is too big
                    stampName = stamp.Name;
                    return true;
                }
            }
            // Out parameters must be set on every path, including when the list is empty.
            stampName = null;
            size = SizeF.Empty;
            // no stamp was too big
            return false;
        }
    }
}
