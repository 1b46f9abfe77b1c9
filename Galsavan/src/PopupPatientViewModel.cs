using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Data;

namespace Galsavan
{
    /// <summary>
    /// Holds the patient copy edited by PopupPatient, and its allergies as a list of lines the
    /// view can add to and remove from.
    /// </summary>
    public sealed class PopupPatientViewModel : ViewModelBase
    {
        private Patient _Patient;
        private PatientAllergyCollection _PatientAllergies = new PatientAllergyCollection();

        public PopupPatient View { get; private set; }

        public Command AddAllergyCommand
        {
            // A new line starts empty. GetValues drops lines left empty, so lines added but not
            // filled in are not kept.
            get { return RegisterCommand(() => AddAllergyCommand, () => new Command(() => PatientAllergies.Add(new PatientAllergy()))); }
        }

        public Command<PatientAllergy> RemoveAllergyCommand
        {
            get { return RegisterCommand(() => RemoveAllergyCommand, () => new Command<PatientAllergy>(allergy => PatientAllergies.Remove(allergy))); }
        }

        public Patient Patient
        {
            get { return _Patient; }
            set
            {
                Set(ref _Patient, value);
                // The list is rebuilt from the new patient's allergies, and a null patient gives
                // an empty list. Edits to the lines do not change Patient.Allergies; GetValues
                // returns them.
                PatientAllergies = new PatientAllergyCollection(value?.Allergies);
            }
        }

        public PatientAllergyCollection PatientAllergies
        {
            get { return _PatientAllergies; }
            private set { Set(ref _PatientAllergies, value); }
        }

        public PopupPatientViewModel(PopupPatient view)
        {
            View = view;
        }
    }

    public sealed class PatientAllergy : ObservableObject
    {
        private string _Value;

        public string Value
        {
            get { return _Value; }
            set { Set(ref _Value, value); }
        }
    }

    public sealed class PatientAllergyCollection : ObservableCollection<PatientAllergy>
    {
        public PatientAllergyCollection()
        {
        }

        /// <summary>
        /// A null list of values gives an empty collection.
        /// </summary>
        public PatientAllergyCollection(IEnumerable<string> values)
            : base((values ?? Enumerable.Empty<string>()).Select(value => new PatientAllergy { Value = value }))
        {
        }

        /// <summary>
        /// The trimmed, non-empty lines, in order.
        /// </summary>
        public string[] GetValues()
        {
            // For example, " Penicillin " gives "Penicillin", while null and "  " are dropped.
            return this.Select(allergy => allergy.Value?.Trim()).Where(value => !string.IsNullOrEmpty(value)).ToArray();
        }
    }
}
