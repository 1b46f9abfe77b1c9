using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using GalsavanData.Configuration;
using GalsavanData.Data;
using Newtonsoft.Json;
using ObnoNix.Models;
using ValbeRia.Logging;
using ZalvoVel.UI;
using ZalvoVel.UI.Dialogs;

namespace Galsavan
{
    /// <summary>
    /// Exports the user's dosage templates to a JSON file or imports them from one. A single
    /// template is exported at once, without the selection list.
    /// </summary>
    public sealed class PopupDosageTemplateExportImportViewModel : ViewModelBase
    {
        /// <summary>
        /// Handed to the save dialog as the extension; the open dialog filters for the same
        /// "*.json".
        /// </summary>
        private const string FileExtension = "json";

        public PopupDosageTemplateExportImport View { get; }

        public DosageImportExportMode Mode { get; }

        public string Title => Mode == DosageImportExportMode.Import ? "Vorlagen importieren" : "Vorlagen exportieren";

        public bool IsCanceled { get; private set; }

        public ObservableCollection<DosageTemplateSelection> Entries { get; } = new ObservableCollection<DosageTemplateSelection>();

        private bool _CheckAllEntries;
        /// <summary>
        /// Setting this overwrites the check of every entry. Checking entries one by one never
        /// changes it back.
        /// </summary>
        public bool CheckAllEntries
        {
            get { return _CheckAllEntries; }
            set
            {
                Set(ref _CheckAllEntries, value);
                foreach (var entry in Entries)
                {
                    entry.IsChecked = value;
                }
            }
        }

        public Command ExecuteCommand
        {
            get { return RegisterCommand(() => ExecuteCommand, () => new Command(ExecuteCommand_Execute)); }
        }

        /// <summary>
        /// The export or the file reading happens here, before the popup opens, and IsCanceled
        /// tells the caller not to show it. ExportSingle sets it even when the file was written.
        /// </summary>
        public PopupDosageTemplateExportImportViewModel(PopupDosageTemplateExportImport view, DosageImportExportMode mode, GalsavanDosageBlockEntry dosage)
        {
            View = view;
            Mode = mode;
            switch (mode)
            {
                case DosageImportExportMode.ExportSingle:
                    // Nothing to choose: the template is written straight away and the popup is not
                    // shown.
                    IsCanceled = true;
                    if (dosage != null)
                    {
                        Export(new[] { dosage });
                    }
                    break;
                case DosageImportExportMode.Export:
                    var templates = Config.ViewState.CurrentUiConfig.DosageTemplates?.Items;
                    if (templates == null || !templates.Any())
                    {
                        Dialog.Information("Vorlagen exportieren", "Es sind keine Dosierungsvorlagen vorhanden.");
                        IsCanceled = true;
                        break;
                    }
                    foreach (var template in templates)
                    {
                        Entries.Add(new DosageTemplateSelection(template));
                    }
                    break;
                case DosageImportExportMode.Import:
                    var fileName = FileDialogs.Open("Dosierungsvorlagen (*.json)|*.json");
                    // A null file name means the dialog was cancelled. A null result from Read
                    // means the file could not be read and the error was already shown.
                    var imported = fileName == null ? null : Read(fileName);
                    if (imported == null)
                    {
                        IsCanceled = true;
                        break;
                    }
                    foreach (var template in imported)
                    {
                        Entries.Add(new DosageTemplateSelection(template));
                    }
                    break;
            }
        }

        private void ExecuteCommand_Execute()
        {
            // An empty selection keeps the popup open, and so does an export that was cancelled or
            // failed. An import always closes it.
            var selected = Entries.Where(entry => entry.IsChecked).Select(entry => entry.Entry).ToArray();
            if (selected.Length == 0)
            {
                Dialog.Warning(Title, "Bitte wählen Sie mindestens eine Vorlage aus.");
                return;
            }
            if (Mode == DosageImportExportMode.Import)
            {
                Import(selected);
            }
            else if (!Export(selected))
            {
                return;
            }
            View.Close(true);
        }

        private static bool Export(GalsavanDosageBlockEntry[] templates)
        {
            // The suggested file name is the template's own name for a single template, otherwise
            // "Dosierungsvorlagen".
            string fileName = FileDialogs.Save(templates.Length == 1 ? templates[0].Name : "Dosierungsvorlagen", FileExtension);
            if (fileName == null)
                return false;
            try
            {
                File.WriteAllText(fileName, JsonConvert.SerializeObject(templates, Formatting.Indented));
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.UI, ex);
                Dialog.Error("Die Vorlagen konnten nicht gespeichert werden.");
                return false;
            }
        }

        private static GalsavanDosageBlockEntry[] Read(string fileName)
        {
            try
            {
                // A file that deserializes to null gives an empty list, so null comes back only on
                // failure.
                return JsonConvert.DeserializeObject<GalsavanDosageBlockEntry[]>(File.ReadAllText(fileName)) ?? new GalsavanDosageBlockEntry[0];
            }
            catch (Exception ex)
            {
                Log.Exception(LogEntrySeverity.Error, LogEntrySource.UI, ex);
                Dialog.Error("Die Datei enthält keine gültigen Dosierungsvorlagen.");
                return null;
            }
        }

        /// <summary>
        /// Adds the chosen templates to the user's templates; one with the name of an existing
        /// template replaces it.
        /// </summary>
        private static void Import(GalsavanDosageBlockEntry[] templates)
        {
            var uiConfig = new UiConfig(Config.ViewState.CurrentUiConfig);
            var model = uiConfig.DosageTemplates ?? new GalsavanDosageModel();
            foreach (var template in templates)
            {
                // Names match case-sensitively. If two chosen templates share a name, only the
                // later one is kept.
                model.Items.RemoveAll(existing => existing.Name == template.Name);
                model.Items.Add(template);
            }
            // The imported templates take effect through the assignment to CurrentUiConfig below.
            uiConfig.DosageTemplates = model;
            Config.ViewState.CurrentUiConfig = uiConfig;
        }

        /// <summary>
        /// One template with its checkbox for the list; it starts unchecked.
        /// </summary>
        public sealed class DosageTemplateSelection : ZalvoVel.UI.Data.ObservableObject
        {
            public GalsavanDosageBlockEntry Entry { get; }

            private bool _IsChecked;
            public bool IsChecked
            {
                get { return _IsChecked; }
                set { Set(ref _IsChecked, value); }
            }

            public DosageTemplateSelection(GalsavanDosageBlockEntry entry)
            {
                Entry = entry;
            }
        }
    }
}
