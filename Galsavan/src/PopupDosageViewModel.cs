/*
 * View model for a dosage popup. The popup holds the dosage being edited in one of two forms: four
 * DosageValue slots in schema mode, or a free text in text mode, plus a note. It also manages a
 * list of named dosage templates kept in the UI configuration. The constructor copies the current
 * UiConfig from Config.ViewState and takes the template list from it. Every template change then
 * goes through SaveConfig, which writes that list back into Config.ViewState. Selecting a template
 * copies its values into the editing properties, and editing a template rewrites it in place and
 * then selects it again.
 */
using System;
using System.Linq;
using System.Windows.Data;
using ObnoNix.Models;
using GalsavanData;
using GalsavanData.Data;
using GalsavanData.DataService.Entities;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    public sealed class PopupDosageViewModel : ViewModelBase
    {
        /// <summary>
        /// Captions for the show/hide templates button; the IsTemplatesVisible setter picks one of
        /// the two each time it runs.
        /// </summary>
        private const string TemplateOpenString = "Vorlagen öffnen";
        private const string TemplateCloseString = "Vorlagen schließen";

        private DosageMode _Mode;
        private DosageValue _Dosage1;
        private DosageValue _Dosage2;
        private DosageValue _Dosage3;
        private DosageValue _Dosage4;
        private string _Text;
        private string _Note;
        /// <summary>
        /// Backs MaxTextLength; it stays 0 unless set from outside, and 0 makes
        /// SelectTemplateCommand_Execute take a template text whole.
        /// </summary>
        private int _TextMaxLength;
        private string _DisplayRadioMode;
        private string _PrintValidatorTextMessage;
        private string _PrintValidatorSchemaMessage;
        private string _PrintValidatorNoteMessage;
        private bool _IsTemplatesVisible;
        private bool _IsTemplateMode;
        private string _TemplateButtonText;
        /// <summary>
        /// The template list that every template command edits; SaveConfig copies it into UiConfig,
        /// and the import handler replaces it.
        /// </summary>
        private GalsavanDosageModel _DosageModel;
        private bool _IsSchemaSelected;
        private bool _IsTextSelected;
        private bool _IsNoteSelected;
        private bool _IsNarcotic;
        private GalsavanData.Configuration.UiConfig _UiConfig;

        /// <summary>
        /// The order matters: UiConfig has to exist before IsTemplatesVisible and DosageModel are
        /// read from it. When no templates are stored, defaults are generated and SaveConfig runs
        /// at once so they are written back into Config.ViewState. Mode, the dosage slots, Text and
        /// Note are not set here.
        /// </summary>
        public PopupDosageViewModel(PopupDosage view)
        {
            View = view;
            UiConfig = new GalsavanData.Configuration.UiConfig(Config.ViewState.CurrentUiConfig);
            IsTemplatesVisible = UiConfig.TemplatesVisible;
            DosageModel = UiConfig.DosageTemplates;

            if (DosageModel == null)
            {
                DosageModel = new GalsavanDosageModel().GenerateDefaultTemplates();
                SaveConfig();
            }
        }

        public PopupDosage View { get; private set; }

        public Command SaveTemplateCommand
        {
            get
            {
                // The command can execute only while HasModeData is true, so an empty schema or a
                // blank text cannot be offered as a new template.
                return RegisterCommand(() => SaveTemplateCommand, () => new Command(SaveTemplateCommand_Execute, () => HasModeData));
            }
        }

        public Command ShowHideTemplatesCommand
        {
            get
            {
                return RegisterCommand(() => ShowHideTemplatesCommand, () => new Command(ShowHideTemplatesCommand_Execute));
            }
        }

        public Command<GalsavanDosageBlockEntry> SelectTemplateCommand
        {
            get
            {
                return RegisterCommand(() => SelectTemplateCommand, () => new Command<GalsavanDosageBlockEntry>(SelectTemplateCommand_Execute));
            }
        }

        public Command<GalsavanDosageBlockEntry> DeleteTemplateCommand
        {
            get
            {
                return RegisterCommand(() => DeleteTemplateCommand, () => new Command<GalsavanDosageBlockEntry>(DeleteTemplateCommand_Execute));
            }
        }

        public Command<GalsavanDosageBlockEntry> EditTemplateCommand
        {
            get
            {
                return RegisterCommand(() => EditTemplateCommand, () => new Command<GalsavanDosageBlockEntry>(EditTemplateCommand_Execute));
            }
        }

        public Command<GalsavanDosageBlockEntry> EditSchemaTemplateCommand
        {
            get
            {
                return RegisterCommand(() => EditSchemaTemplateCommand, () => new Command<GalsavanDosageBlockEntry>(EditSchemaTemplateCommand_Execute));
            }
        }

        public Command<GalsavanDosageBlockEntry> ExportSingleTemplateCommand
        {
            get
            {
                return RegisterCommand(() => ExportSingleTemplateCommand, () => new Command<GalsavanDosageBlockEntry>(ExportSingleTemplateCommand_Execute));
            }
        }

        public Command ExportTemplateCommand
        {
            get
            {
                return RegisterCommand(() => ExportTemplateCommand, () => new Command(ExportTemplateCommand_Execute));
            }
        }

        public Command ImportTemplateCommand
        {
            get
            {
                return RegisterCommand(() => ImportTemplateCommand, () => new Command(ImportTemplateCommand_Execute));
            }
        }

        /// <summary>
        /// True in Dosage mode when any of the four slots has a value, or in Text mode when Text
        /// has a non-whitespace character; any other mode gives false. For example, Text mode with
        /// Text "  " gives false.
        /// </summary>
        public bool HasModeData
        {
            get
            {
                return (Mode == DosageMode.Dosage && HasDosageData) || (Mode == DosageMode.Text && !string.IsNullOrWhiteSpace(Text));
            }
        }

        public bool IsTemplateMode
        {
            get { return _IsTemplateMode; }
            set { Set(ref _IsTemplateMode, value); }
        }

        /// <summary>
        /// True as soon as any of the four slots reports HasValue; the slots are checked in order 1
        /// to 4 and the check stops at the first hit.
        /// </summary>
        public bool HasDosageData
        {
            get
            {
                return Dosage1.HasValue 
                    || Dosage2.HasValue 
                    || Dosage3.HasValue 
                    || Dosage4.HasValue;
            }
        }

        /// <summary>
        /// A new array is built on each read. The first pair has a null fraction and null text as
        /// the empty choice, and it is followed by six fractions, each paired with its
        /// GetDescription text.
        /// </summary>
        public static Tuple<DosageFraction?, string>[] DosageFractions
        {
            get
            {
                return new[]
        {
            Tuple.Create(default(DosageFraction?), (string) null),
            Tuple.Create((DosageFraction?) DosageFraction.Zero, DosageFraction.Zero.GetDescription()),
            Tuple.Create((DosageFraction?) DosageFraction.Half, DosageFraction.Half.GetDescription()),
            Tuple.Create((DosageFraction?) DosageFraction.Quarter, DosageFraction.Quarter.GetDescription()),
            Tuple.Create((DosageFraction?) DosageFraction.Eighth, DosageFraction.Eighth.GetDescription()),
            Tuple.Create((DosageFraction?) DosageFraction.Third, DosageFraction.Third.GetDescription()),
            Tuple.Create((DosageFraction?) DosageFraction.Fifth, DosageFraction.Fifth.GetDescription()),
        };
            }
        }

        public string PrintValidatorTextMessage
        {
            get { return _PrintValidatorTextMessage; }
            set { Set(ref _PrintValidatorTextMessage, value); }
        }

        public string PrintValidatorSchemaMessage
        {
            get { return _PrintValidatorSchemaMessage; }
            set { Set(ref _PrintValidatorSchemaMessage, value); }
        }

        public string PrintValidatorNoteMessage
        {
            get { return _PrintValidatorNoteMessage; }
            set { Set(ref _PrintValidatorNoteMessage, value); }
        }

        public string DisplayRadioMode
        {
            get { return _DisplayRadioMode; }
            set { Set(ref _DisplayRadioMode, value); }
        }


        public DosageMode Mode
        {
            get { return _Mode; }
            set { Set(ref _Mode, value); }
        }

        public DosageValue Dosage1
        {
            get { return _Dosage1; }
            set { Set(ref _Dosage1, value); }
        }

        public DosageValue Dosage2
        {
            get { return _Dosage2; }
            set { Set(ref _Dosage2, value); }
        }

        public DosageValue Dosage3
        {
            get { return _Dosage3; }
            set { Set(ref _Dosage3, value); }
        }

        public DosageValue Dosage4
        {
            get { return _Dosage4; }
            set { Set(ref _Dosage4, value); }
        }

        public string Text
        {
            get { return _Text; }
            set { Set(ref _Text, value); }
        }

        public string Note
        {
            get { return _Note; }
            set { Set(ref _Note, value); }
        }

        public int MaxTextLength
        {
            get { return _TextMaxLength; }
            set { Set(ref _TextMaxLength, value); }
        }

        /// <summary>
        /// Besides raising the change, the setter always refreshes the caption: true gives
        /// "Vorlagen schließen" and false gives "Vorlagen öffnen", even when Set found no change.
        /// </summary>
        public bool IsTemplatesVisible
        {
            get { return _IsTemplatesVisible; }
            set
            {
                Set(ref _IsTemplatesVisible, value);

                TemplateButtonText = value ? TemplateCloseString : TemplateOpenString;
            }
        }

        public string TemplateButtonText
        {
            get { return _TemplateButtonText; }
            set { Set(ref _TemplateButtonText, value); }
        }

        public GalsavanDosageModel DosageModel
        {
            get { return _DosageModel; }
            set { Set(ref _DosageModel, value); }
        }

        public bool IsSchemaSelected
        {
            get { return _IsSchemaSelected; }
            set { Set(ref _IsSchemaSelected, value); }
        }

        public bool IsTextSelected
        {
            get { return _IsTextSelected; }
            set { Set(ref _IsTextSelected, value); }
        }

        public bool IsNoteSelected
        {
            get { return _IsNoteSelected; }
            set { Set(ref _IsNoteSelected, value); }
        }

        public GalsavanData.Configuration.UiConfig UiConfig
        {
            get { return _UiConfig; }
            set { Set(ref _UiConfig, value); }
        }

        public bool IsNarcotic
        {
            get { return _IsNarcotic; }
            set { Set(ref _IsNarcotic, value); }
        }

        /// <summary>
        /// The entered name is trimmed and compared against existing names ignoring case. For
        /// example, with "Morgens" stored, an entry of " morgens " becomes "morgens", matches, and
        /// only a warning is shown. Otherwise the new template is added, scrolled into view and
        /// persisted, and the list is opened if it was hidden.
        /// </summary>
        private void SaveTemplateCommand_Execute()
        {
            string dialogResultName;

            if (Dialog.DosageText(
                "Name der Vorlage",
                string.Empty,
                50, 1, null,
                out dialogResultName))
            {
                var name = dialogResultName.Trim();

                if (DosageModel.Items.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    Dialog.Warning("Name existiert bereits", "Der Name '" + name + "' ist bereits für eine andere Vorlage reserviert.");
                    return;
                }

                // The slots are cloned so that later edits in the popup do not change the stored
                // template. Text is copied in every mode, not only in text mode.
                var item = new GalsavanDosageBlockEntry
                {
                    Name = name,
                    Mode = this.Mode,
                    Dosage = new Dosage(this.Mode)
                    {
                        Dosage1 = Dosage1.Clone(),
                        Dosage2 = Dosage2.Clone(),
                        Dosage3 = Dosage3.Clone(),
                        Dosage4 = Dosage4.Clone(),
                        Text = Text
                    }
                };

                DosageModel.Items.Add(item);

                View.ScrollIntoView(item);

                SaveConfig();

                if (!IsTemplatesVisible)
                {
                    // Goes through the toggle handler so that the new visibility is also stored in
                    // UiConfig and persisted.
                    ShowHideTemplatesCommand_Execute();
                }
            }
        }

        /// <summary>
        /// UiConfig.TemplatesVisible has to be updated before SaveConfig, because SaveConfig pushes
        /// the whole UiConfig object back into Config.ViewState.
        /// </summary>
        private void ShowHideTemplatesCommand_Execute()
        {
            IsTemplatesVisible = !IsTemplatesVisible;
            UiConfig.TemplatesVisible = IsTemplatesVisible;
            SaveConfig();
        }

        /// <summary>
        /// Mode is set first, and the branches read it. In text mode the text is cut through
        /// SubstringSafe when MaxTextLength is positive, the four slots are reset to new empty
        /// values, and IsTextSelected is set. In dosage mode the slots are cloned from the
        /// template, Text is cleared, and IsSchemaSelected is set. Any other mode changes only
        /// Mode.
        /// </summary>
        private void SelectTemplateCommand_Execute(GalsavanDosageBlockEntry parameter)
        {
            Mode = parameter.Dosage.Mode;
            if (Mode == DosageMode.Text)
            {
                Text = MaxTextLength > 0 ? parameter.Dosage.Text.SubstringSafe(0, MaxTextLength) : parameter.Dosage.Text;
                Dosage1 = new DosageValue();
                Dosage2 = new DosageValue();
                Dosage3 = new DosageValue();
                Dosage4 = new DosageValue();
                IsTextSelected = true;
            }
            else if (Mode == DosageMode.Dosage)
            {
                Dosage1 = parameter.Dosage.Dosage1.Clone();
                Dosage2 = parameter.Dosage.Dosage2.Clone();
                Dosage3 = parameter.Dosage.Dosage3.Clone();
                Dosage4 = parameter.Dosage.Dosage4.Clone();
                Text = null;
                IsSchemaSelected = true;
            }
        }

        /// <summary>
        /// The template is removed only when the confirmation returns true. Any other result, such
        /// as choosing "Behalten" or dismissing the dialog, leaves the list and the config
        /// unchanged.
        /// </summary>
        private void DeleteTemplateCommand_Execute(GalsavanDosageBlockEntry parameter)
        {
            var result = Dialog.Confirmation("Vorlage löschen",
                "Soll die Vorlage '" + parameter.Name + "' wirklich gelöscht werden?",
                "Löschen", "Behalten", true);

            if (result == true)
            {
                DosageModel.Items.Remove(parameter);
                SaveConfig();
            }
        }

        /// <summary>
        /// Edits the content of an existing template according to its stored mode, persists it, and
        /// then loads it into the editing fields through SelectTemplateCommand_Execute so the popup
        /// shows the edited values.
        /// </summary>
        private void EditSchemaTemplateCommand_Execute(GalsavanDosageBlockEntry parameter)
        {
            DosageValue dosage1;
            DosageValue dosage2;
            DosageValue dosage3;
            DosageValue dosage4;

            if (parameter.Dosage.Mode == DosageMode.Dosage)
            {
                var dialogResult = Dialog.DosageSchema(
                    "Dosierungsschema anpassen",
                    parameter.Dosage.Dosage1,
                    parameter.Dosage.Dosage2,
                    parameter.Dosage.Dosage3,
                    parameter.Dosage.Dosage4,
                    out dosage1,
                    out dosage2,
                    out dosage3,
                    out dosage4);

                if (dialogResult == true)
                {
                    // The template's slots are replaced with the values returned by the dialog
                    // rather than with clones.
                    parameter.Dosage.Dosage1 = dosage1;
                    parameter.Dosage.Dosage2 = dosage2;
                    parameter.Dosage.Dosage3 = dosage3;
                    parameter.Dosage.Dosage4 = dosage4;

                    SaveConfig();

                    SelectTemplateCommand_Execute(parameter);
                }
            }
            else if (parameter.Dosage.Mode == DosageMode.Text)
            {
                string dialogResultText;

                if (Dialog.DosageText(
                    "Freitext anpassen",
                    parameter.Dosage.Text,
                    MaxTextLength, 1, null,
                    out dialogResultText))
                {
                    // The returned text is trimmed before it is stored in the template.
                    parameter.Dosage.Text = dialogResultText.Trim();

                    SaveConfig();

                    SelectTemplateCommand_Execute(parameter);
                }
            }

            // The refresh runs after either branch, including when the dialog was cancelled. It
            // redraws list rows whose properties changed without the collection itself changing.
            CollectionViewSource.GetDefaultView(DosageModel.Items).Refresh();
        }

        /// <summary>
        /// Renames the template in place to the trimmed dialog result and persists it; nothing
        /// changes if the dialog is cancelled.
        /// </summary>
        private void EditTemplateCommand_Execute(GalsavanDosageBlockEntry parameter)
        {
            string dialogResultName;

            if (Dialog.DosageText(
                "Neuer Name der Vorlage",
                parameter.Name,
                50, 1, null,
                out dialogResultName))
            {
                parameter.Name = dialogResultName.Trim();

                SaveConfig();
            }
        }

        /// <summary>
        /// Copies DosageModel into UiConfig and assigns UiConfig to
        /// Config.ViewState.CurrentUiConfig. Every template change in this class ends here.
        /// </summary>
        public void SaveConfig()
        {
            UiConfig.DosageTemplates = DosageModel;
            Config.ViewState.CurrentUiConfig = UiConfig;
        }

        /// <summary>
        /// Creates the export/import popup in ExportSingle mode for the given entry; nothing
        /// further is done with it here.
        /// </summary>
        private void ExportSingleTemplateCommand_Execute(GalsavanDosageBlockEntry entry)
        {
            var popupDosageTemplateSelection = new PopupDosageTemplateExportImport(DosageImportExportMode.ExportSingle, entry);
        }

        private void ExportTemplateCommand_Execute()
        {
            var popupDosageTemplateSelection = new PopupDosageTemplateExportImport(DosageImportExportMode.Export, null);
            // The popup is shown only if its view model is not already cancelled after
            // construction.
            if (!popupDosageTemplateSelection.ViewModel.IsCanceled)
            {
                popupDosageTemplateSelection.Show();
            }
        }

        private void ImportTemplateCommand_Execute()
        {
            var popupDosageTemplateSelection = new PopupDosageTemplateExportImport(DosageImportExportMode.Import, null);
            if (!popupDosageTemplateSelection.ViewModel.IsCanceled)
            {
                // The Closed handler reloads the templates once the import popup has been closed.
                popupDosageTemplateSelection.Closed += PopupDosageTemplateExportImport_Closed;
                popupDosageTemplateSelection.Show();
            }
        }

        /// <summary>
        /// Re-reads the UI config the same way the constructor does, replacing UiConfig, visibility
        /// and DosageModel with what Config.ViewState holds after the import popup closes. Unlike
        /// the constructor, it generates no default templates when DosageTemplates is null.
        /// </summary>
        private void PopupDosageTemplateExportImport_Closed(object sender, EventArgs e)
        {
            UiConfig = new GalsavanData.Configuration.UiConfig(Config.ViewState.CurrentUiConfig);
            IsTemplatesVisible = UiConfig.TemplatesVisible;
            DosageModel = UiConfig.DosageTemplates;
        }
    }
}
