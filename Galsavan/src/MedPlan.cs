/*
 * Holds one medication plan as an Entity: its author, patient, identification and an observable
 * list of block entries. The constructor gives each of the four a new empty instance, so a fresh
 * plan can be bound and edited without null checks.
 */
namespace Galsavan
{
    using System.Collections.ObjectModel;
    using GalsavanData.DataService.Entities;
    using ValbeRia.Entities;

    public sealed class MedPlan : Entity
    {
        private GalsavanMedPlanIdentification _Identification;

        public GalsavanMedPlanAuthor Author { get => _Author; set => Set(ref _Author, value); }
        private GalsavanMedPlanAuthor _Author;

        public GalsavanMedPlanPatient Patient { get => _Patient; set => Set(ref _Patient, value); }
        private GalsavanMedPlanPatient _Patient;

        /// <summary>
        /// Because this is an ObservableCollection, adding or removing entries notifies bindings
        /// without replacing the list.
        /// </summary>
        public ObservableCollection<GalsavanMedPlanBlockEntry> Items { get => _Items; set => Set(ref _Items, value); }
        private ObservableCollection<GalsavanMedPlanBlockEntry> _Items;

        public GalsavanMedPlanIdentification Identification { get => _Identification; set => Set(ref _Identification, value); }

        public MedPlan()
        {
            Author = new GalsavanMedPlanAuthor();
            Patient = new GalsavanMedPlanPatient();
            Items = new ObservableCollection<GalsavanMedPlanBlockEntry>();
            Identification = new GalsavanMedPlanIdentification();
        }
    }
}
