using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalsavanData.Data;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using GalsavanData.UserManagement.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.Mathematics;
using ZalvoVel.Text;
using ZalvoVel.Threading;
using ZalvoVel.UI.Data;
using ValbeRia.Entities;
using ValbeRia.Fhir;
using ValbeRia.Fhir.Entities;
using ValbeRia.Fhir.Entities.Base;
using ValbeRia.Fhir.Entities.R4.Helper;
using R4 = ValbeRia.Fhir.Entities.R4;
using Stu3 = ValbeRia.Fhir.Entities.Stu3;
using GalsavanEntity = ValbeRia.Fhir.Entities.Base.GalsavanEntity;

namespace Galsavan
{
    /// <summary>
    /// Setters go through the base class's Set with a backing field. The setters of the collection
    /// properties also move their CollectionChanged handler from the old collection to the new one.
    /// Every Has flag therefore follows whichever collection is currently assigned, and a replaced
    /// collection no longer updates this model.
    /// </summary>
    public sealed class PrescriptionModel : ObservableObject
    {
        /// <summary>
        /// Wrap width shared by GetPrescriptionStringLines for the item text and for the separately
        /// wrapped note lines, so both parts of a printed item use the same line length.
        /// </summary>
        public const int PackageLinePrintLength = 38;

        /// <summary>
        /// Shown by each SendToPrimarySystem overload when the patient model holds no incoming
        /// bundle of the expected version (R4 or STU3). The send then stops before any background
        /// work starts or any outgoing bundle is created.
        /// </summary>
        public const string ErrorRecipeTransferNoPatientData = "Die Übermittlung des Rezepts an das Primärsystem ist nicht möglich, da vom Primärsystem keine Patientendaten übermittelt wurden. " +
            "Möglicherweise wurde die Anwendung außerhalb des Primärsystems gestartet oder es liegt ein Verbindungsproblem vor. " +
            "Alternativ kann die Anwendung im 'Standalone'-Modus über den Menüpunkt „Einstellungen (Zahnrad) → Einstellungen → Anwendung → Verordnung“ gestartet und die Rezeptdaten im angegebenen Ordner gespeichert werden.";

        /// <summary>
        /// Login state at the last interaction query. The timer compares it with the current
        /// session on every tick, so logging in or out forces a new query even when the products
        /// are unchanged.
        /// </summary>
        private bool LastInteractionIsLoggedIn;

        /// <summary>
        /// Combined, de-duplicated product id set sent with the last interaction query. It is null
        /// until the first tick, so that tick always queries, and it is stored before the query
        /// runs.
        /// </summary>
        private int[] LastInteractionProductIds;

        /// <summary>
        /// Sorted plan PZNs that LastInteractionMedPlanProductIds was resolved from. It is null
        /// before the plan is first read with the option on, and an empty array after a tick with
        /// an empty plan.
        /// </summary>
        private string[] LastInteractionMedPlanPzns;

        /// <summary>
        /// Product ids resolved for LastInteractionMedPlanPzns by one service lookup. They are
        /// reused on later ticks while those PZNs stay the same, and set to null when the plan has
        /// no PZNs, so nothing is merged.
        /// </summary>
        private int[] LastInteractionMedPlanProductIds;

        private string[] LastInteractionCheckListPzns;

        private int[] LastInteractionCheckListProductIds;

        #region Properties

        private PrescriptionPatient _Patient;
        /// <summary>
        /// Patient data for the forms. The send methods parse its Date with the format dd.MM.yy for
        /// the request date. GetPrescriptionType reads its InsuranceProvider through the main
        /// window's instance of this model to choose between private and insured forms.
        /// </summary>
        public PrescriptionPatient Patient
        {
            get { return _Patient; }
            set { Set(ref _Patient, value); }
        }

        private ElectronicDoctorStamp _ElectronicDoctorStamp;
        public ElectronicDoctorStamp ElectronicDoctorStamp
        {
            get { return _ElectronicDoctorStamp; }
            set { Set(ref _ElectronicDoctorStamp, value); }
        }

        private ObservableCollection<PrescriptionDocument> _PrescriptionDocuments;
        /// <summary>
        /// Pool of prescription forms. Each form holds up to its MaxItems items. The delete methods
        /// drop forms left empty, and the add methods create a form when no fitting one exists.
        /// </summary>
        public ObservableCollection<PrescriptionDocument> PrescriptionDocuments
        {
            get { return _PrescriptionDocuments; }
            set
            {
                // The handler is moved from the old collection to the new one. This keeps replaced
                // collections from still raising HasDocuments changes.
                if (PrescriptionDocuments != null) PrescriptionDocuments.CollectionChanged -= PrescriptionDocuments_CollectionChanged;
                // Set has to sit between the two handler moves. Before it, the getter still
                // returns the old collection to unsubscribe from; after it, the getter returns the
                // new one to subscribe to. Assigning null detaches the handler and leaves none
                // attached.
                Set(ref _PrescriptionDocuments, value);
                if (PrescriptionDocuments != null) PrescriptionDocuments.CollectionChanged += PrescriptionDocuments_CollectionChanged;
            }
        }

        private MedPlan _MedPlan;
        /// <summary>
        /// Medication plan read by the interaction timer, by the dosage sync methods and by the
        /// STU3 send path to flag plan items. The handler is tied to the Items collection present
        /// when the plan is assigned.
        /// </summary>
        public MedPlan MedPlan
        {
            get { return _MedPlan; }
            set
            {
                // Items can be null, so the handler is attached only when both the plan and its
                // Items exist.
                if ((MedPlan != null) && (MedPlan.Items != null)) MedPlan.Items.CollectionChanged -= MedPlanItems_CollectionChanged;
                Set(ref _MedPlan, value);
                if ((MedPlan != null) && (MedPlan.Items != null)) MedPlan.Items.CollectionChanged += MedPlanItems_CollectionChanged;
            }
        }

        private GalsavanDosageModel _DosageModel;
        /// <summary>
        /// Dosage model whose Items drive HasDosageModelItems. It does not enter
        /// HasDocumentsOrMedPlanItems.
        /// </summary>
        public GalsavanDosageModel DosageModel
        {
            get { return _DosageModel; }
            set
            {
                if ((_DosageModel != null) && (DosageModel.Items != null)) DosageModel.Items.CollectionChanged -= DosageModelItems_CollectionChanged;
                // Same ordering rule as for the other collections: the null checks before and
                // after Set look at the old model and the new model respectively.
                Set(ref _DosageModel, value);
                if ((_DosageModel != null) && (DosageModel.Items != null)) DosageModel.Items.CollectionChanged += DosageModelItems_CollectionChanged;
            }
        }

        private ObservableCollection<GalsavanInteraction> _Interactions;
        /// <summary>
        /// Interaction list written by the constructor's timer. Each change raises a property
        /// change for Interactions, recomputes HasInteractions and the indicator brush, and raises
        /// InteractionsChanged.
        /// </summary>
        public ObservableCollection<GalsavanInteraction> Interactions
        {
            get { return _Interactions; }
            set
            {
                if (Interactions != null) Interactions.CollectionChanged -= Interactions_CollectionChanged;
                Set(ref _Interactions, value);
                if (Interactions != null) Interactions.CollectionChanged += Interactions_CollectionChanged;
            }
        }

        /// <summary>
        /// Raised on every change to the Interactions collection. HasInteractionsChanged, by
        /// contrast, fires only on empty/non-empty transitions.
        /// </summary>
        public event EventHandler InteractionsChanged;

        private bool _HasDocuments;
        /// <summary>
        /// Private setter, written only by PrescriptionDocuments_CollectionChanged. It counts
        /// forms, so a form with no items still makes it true.
        /// </summary>
        public bool HasDocuments
        {
            get { return _HasDocuments; }
            private set
            {
                Set(ref _HasDocuments, value);
                // The combined flag is computed on read, so a change has to be announced by hand
                // each time one of its inputs changes.
                RaisePropertyChanged("HasDocumentsOrMedPlanItems");
            }
        }

        private bool _HasMedPlanItems;
        /// <summary>
        /// Written only by MedPlanItems_CollectionChanged; true while the plan has at least one
        /// entry.
        /// </summary>
        public bool HasMedPlanItems
        {
            get { return _HasMedPlanItems; }
            private set
            {
                Set(ref _HasMedPlanItems, value);
                RaisePropertyChanged("HasDocumentsOrMedPlanItems");
            }
        }

        private bool _HasDosageModelItems;
        /// <summary>
        /// Written only by DosageModelItems_CollectionChanged. Unlike the other flags, it announces
        /// no change of HasDocumentsOrMedPlanItems.
        /// </summary>
        public bool HasDosageModelItems
        {
            get { return _HasDosageModelItems; }
            private set { Set(ref _HasDosageModelItems, value); }
        }

        /// <summary>
        /// Read after a successful send to decide whether the patient bundle can be cleared. It has
        /// no backing field, so bindings learn of a change only through the explicit notifications
        /// raised by the HasDocuments, HasMedPlanItems and HasCheckListItems setters.
        /// </summary>
        public bool HasDocumentsOrMedPlanItems
        {
            get
            {
                // In DiGA mode without an active licence, this always reports false, whatever
                // documents or plan items exist.
                if (Config.App.IsDigaMode && !(Singletons.Session.Current?.User?.UiConfig?.License?.IsActive ?? false)) return false;
                return (HasDocuments || HasMedPlanItems);
            }
        }

        private bool _HasInteractions;
        /// <summary>
        /// Written only by Interactions_CollectionChanged, before the brush is recomputed, because
        /// the brush expression reads this flag.
        /// </summary>
        public bool HasInteractions
        {
            get { return _HasInteractions; }
            private set
            {
                Set(ref _HasInteractions, value);
            }
        }

        /// <summary>
        /// Colour of the interaction indicator. It is transparent while no interaction exists;
        /// otherwise it is the colour GalsavanInteractionEx returns for the lowest severity id
        /// present.
        /// </summary>
        private Brush _InteractionIndicatorBrush = Brushes.Transparent;
        public Brush InteractionIndicatorBrush
        {
            get { return _InteractionIndicatorBrush; }
            private set { Set(ref _InteractionIndicatorBrush, value); }
        }

        private ObservableCollection<CheckListItem> _CheckList;
        /// <summary>
        /// Check list entries, managed by PZN through the CheckList methods. Changes update
        /// HasCheckListItems through CheckList_CollectionChanged.
        /// </summary>
        public ObservableCollection<CheckListItem> CheckList
        {
            get { return _CheckList; }
            set
            {
                if (_CheckList != null) _CheckList.CollectionChanged -= CheckList_CollectionChanged;
                Set(ref _CheckList, value);
                if (_CheckList != null) _CheckList.CollectionChanged += CheckList_CollectionChanged;
            }
        }

        private bool _HasCheckListItems;
        /// <summary>
        /// Written only by CheckList_CollectionChanged. With the AMTS licence active, it is true
        /// while the check list holds at least one entry.
        /// </summary>
        public bool HasCheckListItems
        {
            get { return _HasCheckListItems; }
            private set
            {
                // Without an active AMTS care licence, the setter does nothing. The flag then
                // stays at its last value, initially false.
                if (!(Config.ViewState.CurrentUiConfig.CareLicense?.IsAmtsActive ?? false)) return;
                Set(ref _HasCheckListItems, value);
                RaisePropertyChanged("HasDocumentsOrMedPlanItems");
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Raised by PrescriptionDocuments_CollectionChanged only when HasDocuments flips, e.g.
        /// when the first form is added or the last one is removed.
        /// </summary>
        public event EventHandler HasDocumentsChanged;

        /// <summary>
        /// Raised only when HasMedPlanItems flips between false and true, after the flag has been
        /// updated.
        /// </summary>
        public event EventHandler HasMedPlanItemsChanged;

        /// <summary>
        /// Raised when CheckList_CollectionChanged sees a difference between the list state and
        /// HasCheckListItems; see that handler for the case of an inactive licence.
        /// </summary>
        public event EventHandler HasCheckListItemsChanged;

        /// <summary>
        /// Raised only when HasDosageModelItems flips, after the flag has been updated.
        /// </summary>
        public event EventHandler HasDosageModelItemsChanged;

        /// <summary>
        /// Raised only when HasInteractions flips, after the brush and InteractionsChanged have
        /// been handled.
        /// </summary>
        public event EventHandler HasInteractionsChanged;

        public R4.GalsavanAccidentType? PresetValueIsAccident { get; set; }

        public string PresetValueAccidentPlace { get; set; }

        public string PresetValueAccidentDate { get; set; }

        /// <summary>
        /// Codiert welches Bundle zuletzt versendet wurde um die Besonderheit im Fehlerfall zu umgehen, dass trotzdem neue <seealso cref="DocumentReference"/> verschickt wurden und der Bundle erneut gespeichert wird.
        /// </summary>
        public int SentBundleHashCode { get; set; }

        public PrescriptionDocument[] PrescriptionDocumentsForSend { get; set; }

        /// <summary>
        /// Each collection is assigned through its property, not its field, so that the setters
        /// attach the change handlers. The timer is started last, after every collection it reads
        /// exists.
        /// </summary>
        public PrescriptionModel()
        {
            Patient = new PrescriptionPatient();
            ElectronicDoctorStamp = new ElectronicDoctorStamp();
            PrescriptionDocuments = new ObservableCollection<PrescriptionDocument>();
            MedPlan = new MedPlan();
            DosageModel = new GalsavanDosageModel();
            Interactions = new ObservableCollection<GalsavanInteraction>();
            CheckList = new ObservableCollection<CheckListItem>();

            #region Wechselwirkungen

            // On each tick the delegate reads PrescriptionDocuments, MedPlan and Interactions
            // through their properties. Collections assigned later are therefore picked up without
            // restarting the timer.
            ThreadFactory.StartDispatcherTimer(() =>
            {
                // Runs every 100 ms on the dispatcher, so each tick must stay cheap. Product ids
                // are de-duplicated and sorted so the array can be compared with SequenceEqual
                // against the previous tick. A zero id means the item has no product and is left
                // out.
                int[] productIds = PrescriptionDocuments.SelectMany(document => document.Items).Select(item => item.ProductId).Where(productId => productId != 0).Distinct().Sort().ToArray();
                // Plan products take part only while the user's UI configuration enables plan
                // interactions. With the option off, the cached plan fields keep their last values
                // and are not read.
                if (Config.ViewState.CurrentUiConfig.InteractionMedPlan)
                {
                    // Entries without a PZN are dropped. Sorting makes the SequenceEqual test
                    // below independent of the order of plan entries, so a plan reordered by
                    // MedPlanReorderItem does not trigger a new lookup.
                    string[] medPlanPzns = MedPlan.Items.Select(item => item.Pzn).Where(pzn => !pzn.IsNullOrEmpty()).Distinct().Sort().ToArray();
                    if (medPlanPzns.Any())
                    {
                        // The PZN lookup for the medication plan is a service call, so it is
                        // repeated only when the sorted set of plan PZNs has changed. Otherwise
                        // the cached ids from the previous lookup are reused.
                        if ((LastInteractionMedPlanPzns == null) || (!LastInteractionMedPlanPzns.SequenceEqual(medPlanPzns)))
                        {
                            // Example: plan PZNs A and B resolve to products 7 and 9. The array
                            // [7, 9] is then reused on every tick until a PZN is added to or
                            // removed from the plan.
                            LastInteractionMedPlanProductIds = Singletons.Session.DataServiceClient.GetProductsByPzn(medPlanPzns).Select(product => product.Id).Distinct().ToArray();
                        }
                        // Stored on every tick, whether or not the lookup ran; in the unchanged
                        // case the content is the same.
                        LastInteractionMedPlanPzns = medPlanPzns;
                    }
                    else
                    {
                        // With an empty plan, the stored PZNs become an empty array rather than
                        // null. The next non-empty plan then always differs and triggers a lookup.
                        LastInteractionMedPlanPzns = new string[0];
                        // Null makes the Union below skip, so only form products remain in the
                        // combined set.
                        LastInteractionMedPlanProductIds = null;
                    }
                    // Union keeps the combined set distinct. It does not re-sort, so adding plan
                    // ids can change the order compared with the previous tick.
                    if (LastInteractionMedPlanProductIds != null) productIds = productIds.Union(LastInteractionMedPlanProductIds).ToArray();
                }
                // The interaction query runs again only when the login state or the combined
                // product set has changed. Logging in or out alone is enough to refresh the list.
                if ((LastInteractionIsLoggedIn != Singletons.Session.Current.IsLoggedIn) || (LastInteractionProductIds == null) || !LastInteractionProductIds.SequenceEqual(productIds))
                {
                    // Both cache fields are written before the service call, so the next tick
                    // compares against this set whatever the call returns. Example: forms [3, 5]
                    // and plan ids [5, 8] give [3, 5, 8] here.
                    LastInteractionIsLoggedIn = Singletons.Session.Current.IsLoggedIn;
                    LastInteractionProductIds = productIds;

                    // At least two products are needed for an interaction. With one or none, and
                    // in emergency or Valdaza mode, the list is cleared.
                    if ((productIds.Length > 1) && !Config.App.IsEmergency && !Config.App.IsValdaza)
                    {
                        // When nobody is logged in or the medic service is unavailable, an empty
                        // result is used. Every existing interaction is then removed below.
                        GalsavanInteraction[] interactionsGot = (Singletons.Session.Current.IsLoggedIn && Singletons.Session.Current.IsMedicAvailable) ?
                            Singletons.Session.DataServiceClient.GetInteractions(Singletons.Session.Current.User?.EffectiveMedicSessionId, productIds, Config.ViewState.CurrentUiConfig.InteractionMinimumSeverity) :
                            new GalsavanInteraction[0];
                        // Both arrays hold the same snapshot taken before the update. The first is
                        // used to remove the old entries, the second to compare the involved
                        // product ids afterwards.
                        GalsavanInteraction[] interactionsPrevious = Interactions.ToArray();
                        GalsavanInteraction[] interactionsBeforeUpdate = Interactions.ToArray();
                        // New entries are added before the old ones are removed. The collection
                        // therefore never passes through empty in between, so HasInteractions does
                        // not flicker to false.
                        Interactions.AddRange(interactionsGot);
                        Interactions.RemoveRange(interactionsPrevious);
                        // Flattening each interaction into both of its product ids and sorting
                        // compares multisets of ids. Example: interactions (5, 3) and (5, 8) give
                        // [3, 5, 5, 8]. A refetch that yields the same pairs in any order gives
                        // the same array.
                        int[] interactionsPreviousProductIds = interactionsBeforeUpdate.SelectMany(interaction => new int[] { interaction.ProductId1, interaction.ProductId2 }).Sort().ToArray();
                        int[] interactionsCurrentProductIds = Interactions.SelectMany(interaction => new int[] { interaction.ProductId1, interaction.ProductId2 }).Sort().ToArray();

                        // The popup appears only when the set of involved product ids differs from
                        // before and the AMTS dialog is not already showing. Re-fetching an
                        // unchanged result stays silent.
                        if (Interactions.Any() && !interactionsPreviousProductIds.SequenceEqual(interactionsCurrentProductIds) && !Config.ViewState.AmtsDialogShown) // Wenn es keine neuen gibt, wird der Popup nicht geöffnet.
                        {
                            // Interactions are grouped by severity and ordered by key. Example: 2
                            // of severity 1 and 1 of severity 3 give the lines "• 2x …" and "• 1x
                            // …".
                            string interactionsAsText = Interactions.GroupBy(interaction => interaction.SeverityId).OrderBy(group => group.Key).Select(group => "• " + group.Count().ToString() + "x " + group.Key.GetDescription()).AsMultilineString();
                            PopupInteractionsPreview.Show("Es wurden Wechselwirkungen gefunden:\r\n" + interactionsAsText + "\r\n\r\nEine Übersicht befindet sich am rechten Bildschirmrand.");
                        }
                    }
                    else
                    {
                        // This also runs when the product count falls to one or zero, so the last
                        // remaining product leaves no old interactions behind. No popup is shown
                        // on this path.
                        Interactions.Clear();
                    }
                }
            }, TimeSpan.FromMilliseconds(100));

            #endregion
        }

        #endregion

        /// <summary>
        /// Same transition pattern as the other handlers. Without an active AMTS licence, the
        /// HasCheckListItems setter ignores writes and the flag stays false. While the list is
        /// non-empty, hasChanged is then true and the event is raised on every list change.
        /// </summary>
        private void CheckList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            bool hasItems = CheckList.Any();
            // The HasCheckListItems change event fires only on a transition between empty and
            // non-empty, not on every edit.
            bool hasChanged = hasItems != HasCheckListItems;
            HasCheckListItems = hasItems;
            if (hasChanged) HasCheckListItemsChanged?.Invoke(this, EventArgs.Empty);

        }

        /// <summary>
        /// Brings the pool up to date after the patient or the practitioner changed (a LANR saved
        /// for the bundle's practitioner): its patient is built again with the user's BSNR and LANR.
        /// </summary>
        public void UpdateData()
        {
            // Only forwards to the main window view model; no property of this model is changed
            // here.
            Singletons.ViewModels.MainWindow.UpdatePatient();
        }

        #region PrescriptionDocument Functions

        /// <summary>
        /// Matches with Contains on each form's items, so it finds the form holding this item
        /// instance, or an equal one if the item type defines equality. Returns null when no form
        /// holds it.
        /// </summary>
        public PrescriptionDocument GetDocumentFromItem(PrescriptionItem item)
        {
            return PrescriptionDocuments.FirstOrDefault(document => document.Items.Contains(item));
        }

        /// <summary>
        /// Exact, case-sensitive string comparison across all items of all forms. A null pzn
        /// matches items that have no PZN.
        /// </summary>
        public bool ContainsPzn(string pzn)
        {
            return PrescriptionDocuments.Any(document => document.Items.Any(item => item.Pzn == pzn));
        }

        // Index of the form holding the PZN, or -1.
        public int GetIndexByPzn(string pzn) => PrescriptionDocuments.IndexOf(PrescriptionDocuments.FirstOrDefault(document => document.Items.Any(item => item.Pzn == pzn)));

        #region CheckList

        /// <summary>
        /// True if any check list entry has exactly this PZN.
        /// </summary>
        public bool CheckListContainsPzn(string pzn)
        {
            return CheckList.Any(item => item.Pzn == pzn);
        }

        /// <summary>
        /// Adds without looking for an entry with the same PZN; CheckListContainsPzn is the
        /// separate test for that.
        /// </summary>
        public void CheckListAddItem(CheckListItem item)
        {
            CheckList.Add(item);
        }

        /// <summary>
        /// Removes every entry with the PZN, so duplicates added through CheckListAddItem all
        /// disappear at once. A PZN that is not present leaves the list unchanged.
        /// </summary>
        public void CheckListDeletePzn(string pzn)
        {
            CheckList.RemoveAll(i => i.Pzn == pzn);
        }

        /// <summary>
        /// Empties the list. The collection change then sets HasCheckListItems to false when the
        /// AMTS licence is active.
        /// </summary>
        public void CheckListClear()
        {
            CheckList.Clear();
        }

        #endregion // CheckList

        /// <summary>
        /// Items without an HMV product compare as null, so a null code matches every such item.
        /// </summary>
        public bool ContainsHmvProductCode(string hmvProductCode)
        {
            return PrescriptionDocuments.Any(document => document.Items.Any(item => item.HmvProduct?.Code == hmvProductCode));
        }

        /// <summary>
        /// A document may hold a note-bearing item only alone or paired. With two items and room
        /// for more, nothing is added if either the existing items or the new one carries a note.
        /// </summary>
        public bool CanMoveItemToDocument(PrescriptionItem item, PrescriptionDocument document)
        {
            // Prüfen, ob es nur ein Item gibt, MaxItems größer ist als ein Item und der Hinweis ausgewählt ist: Dann darf nichts hinzugefügt werden.
            if (document.Items.Count == 1 && document.Items.Count < document.MaxItems)
            {
                // With one item already on the form, the block applies only when both the existing
                // item and the new one carry a note. A single note on either side still allows
                // pairing, so a noted item may join an item without a note.
                if (document.Items.Any(product => product.Dosage.IsNoteSelected) && item.Dosage.IsNoteSelected)
                {
                    return false;
                }
            }
            // Prüfen, ob es zwei Items gibt, MaxItems größer ist als zwei Items und der Hinweis bei mindestens einem ausgewählt ist: Dann darf nichts hinzugefügt werden.
            if (document.Items.Count == 2 && document.Items.Count < document.MaxItems)
            {
                // With two items, any note blocks a third. Example: MaxItems 3, item A without a
                // note and item B with a note; moving C returns false whether or not C carries a
                // note.
                if (document.Items.Any(product => product.Dosage.IsNoteSelected) || item.Dosage.IsNoteSelected)
                {
                    return false;
                }
            }
            // A narcotic form also accepts any item that is not valid for Thalidomide, even when
            // Narcotic is not among the item's valid types.
            return ((document.Items.Count < document.MaxItems) && !document.Items.Contains(item) && (item.ValidTypes.Contains(document.Type) || ((document.Type == PrescriptionType.Narcotic) && !item.ValidTypes.Contains(PrescriptionType.Thalidomide))));
        }

        /// <summary>
        /// The amount is used only when merging into an existing item; a new item is added with
        /// whatever Amount it already has. Example: PZN X is already on a form with amount 2 and is
        /// added with amount 1; it ends with amount 3 and no new entry.
        /// </summary>
        public void AddItemByPzn(PrescriptionItem item, PrescriptionType type, int amount = 1)
        {
            // A PZN already on any document only has its amount raised, except for DiGA items,
            // which always get their own entry.
            PrescriptionItem existingItem = PrescriptionDocuments.SelectMany(doc => doc.Items).FirstOrDefault(itm => itm.Pzn == item.Pzn);
            // The merge ignores form types, so an item already on a private form is raised there
            // even when the caller asks for an insured form.
            if ((existingItem != null) && (item.Type != PrescriptionItemType.DiGA))
            {
                existingItem.Amount += amount;
            }
            else
            {
                // Documents that already hold two items are skipped when either of them carries a
                // note, matching the limit in CanMoveItemToDocument.
                PrescriptionDocument document = PrescriptionDocuments.FirstOrDefault(doc => (doc.Type == type) && (doc.Items.Count < doc.MaxItems) && ((doc.Items.Count != 2) || doc.Items.All(i => !i.Dosage.IsNoteSelected)));
                // No fitting form exists: every form of this type is full or blocked by a note, or
                // there is none of this type.
                if (document == null)
                {
                    // The new form takes its MaxItems from the PrescriptionDocument constructor
                    // and is appended after all existing forms.
                    document = new PrescriptionDocument(type);
                    PrescriptionDocuments.Add(document);
                }
                document.Items.Add(item);
            }
        }

        /// <summary>
        /// HMV items are matched by HmvProduct.Code only, across forms of every type. The passed
        /// item is either merged into an existing one, which receives its HMV amount, or placed on
        /// a form itself.
        /// </summary>
        public void AddItemByHmvProductCode(PrescriptionItem item, PrescriptionType type)
        {
            // The caller must pass an item with an HmvProduct, because its Code is dereferenced
            // without a null check.
            PrescriptionItem existingItem = PrescriptionDocuments.SelectMany(doc => doc.Items).FirstOrDefault(itm => itm.HmvProduct?.Code == item.HmvProduct.Code);
            if (existingItem != null)
            {
                // Example: an existing HMV amount of 2.5 plus a new 1 gives 3.5, and the item
                // amount then becomes 3.
                existingItem.HmvProduct.Amount += item.HmvProduct.Amount;
                // The item amount mirrors the HMV amount, truncated to an int.
                existingItem.Amount = (int)existingItem.HmvProduct.Amount;
            }
            else
            {
                // Unlike AddItemByPzn, the search for a form with room ignores notes; only the
                // type and free slots count.
                PrescriptionDocument document = PrescriptionDocuments.FirstOrDefault(doc => (doc.Type == type) && (doc.Items.Count < doc.MaxItems));
                if (document == null)
                {
                    document = new PrescriptionDocument(type);
                    PrescriptionDocuments.Add(document);
                }
                document.Items.Add(item);
            }
        }

        /// <summary>
        /// Removal uses Remove on each form, so the item disappears from whichever form holds it.
        /// Any form that is empty after the pass is dropped, including one that was already empty
        /// before.
        /// </summary>
        public void DeleteItem(PrescriptionItem item)
        {
            // The loop iterates over a snapshot because documents left empty are removed from the
            // collection during the loop.
            foreach (PrescriptionDocument document in PrescriptionDocuments.ToArray())
            {
                document.Items.Remove(item);
                if (document.Items.None()) PrescriptionDocuments.Remove(document);
            }
        }

        /// <summary>
        /// Removes every item with this PZN from every form, including separate DiGA entries that
        /// AddItemByPzn did not merge, and then drops forms left empty.
        /// </summary>
        public void DeletePzn(string pzn)
        {
            foreach (PrescriptionDocument document in PrescriptionDocuments.ToArray())
            {
                document.Items.RemoveAll(item => item.Pzn == pzn);
                if (document.Items.None()) PrescriptionDocuments.Remove(document);
            }
        }

        /// <summary>
        /// Same pattern, keyed on the HMV code. Because items without an HMV product compare as
        /// null, a null code removes all of them.
        /// </summary>
        public void DeleteHmvProductCode(string hmvProductCode)
        {
            foreach (PrescriptionDocument document in PrescriptionDocuments.ToArray())
            {
                document.Items.RemoveAll(item => item.HmvProduct?.Code == hmvProductCode);
                if (document.Items.None()) PrescriptionDocuments.Remove(document);
            }
        }

        /// <summary>
        /// Moves the item onto a form of its own. Example: an insured form holds A and B; splitting
        /// B leaves A on the old form and appends a new insured form with B at the end of the pool.
        /// </summary>
        public void SplitDocument(PrescriptionItem item)
        {
            // This throws when the item is not on any document. The current type is kept when the
            // item allows it; otherwise the item's first valid type is used.
            PrescriptionType type = GetDocumentFromItem(item).Type;
            // Example: the item sits on a form type it does not allow; the new form then uses the
            // first entry of ValidTypes instead.
            if (!item.ValidTypes.Contains(type)) type = item.ValidTypes.First();
            // The status is read before DeleteItem so the new single-item document can take it
            // over.
            string status = item.Document?.Status;
            // If the item was its form's only item, DeleteItem also drops that form. Splitting a
            // single-item form therefore replaces it with a new form at the end of the pool.
            DeleteItem(item);
            PrescriptionDocument document = new PrescriptionDocument(type) { Status = status };
            document.Items.Add(item);
            PrescriptionDocuments.Add(document);
        }

        /// <summary>
        /// HasDocuments follows whether any form exists, whatever the item counts; the event fires
        /// only when that answer changes.
        /// </summary>
        private void PrescriptionDocuments_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            bool hasItems = PrescriptionDocuments.Any();
            bool hasChanged = hasItems != HasDocuments;
            HasDocuments = hasItems;
            if (hasChanged) HasDocumentsChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region MedPlan Functions

        /// <summary>
        /// Same pattern for the plan entries. It reads MedPlan.Items through the current plan,
        /// which is the collection this handler was attached to.
        /// </summary>
        private void MedPlanItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            bool hasItems = MedPlan.Items.Any();
            bool hasChanged = hasItems != HasMedPlanItems;
            HasMedPlanItems = hasItems;
            if (hasChanged) HasMedPlanItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Same pattern for the dosage model items.
        /// </summary>
        private void DosageModelItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            bool hasItems = DosageModel.Items.Any();
            bool hasChanged = hasItems != HasDosageModelItems;
            HasDosageModelItems = hasItems;
            if (hasChanged) HasDosageModelItemsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Interactions_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Raised so that views bound to the Interactions property re-read it when its contents
            // change, not only when the collection is replaced.
            RaisePropertyChanged("Interactions");
            bool hasItems = Interactions.Any();
            bool hasChanged = hasItems != HasInteractions;
            HasInteractions = hasItems;
            // The indicator takes its colour from the lowest SeverityId present.
            InteractionIndicatorBrush = HasInteractions ? GalsavanInteractionEx.GetSeverityColor(Interactions.OrderBy(interaction => interaction.SeverityId).First().SeverityId) : Brushes.Transparent;
            // InteractionsChanged is raised for every change. HasInteractionsChanged follows only
            // on a transition, so its listeners see the brush and the flag already updated.
            InteractionsChanged?.Invoke(this, EventArgs.Empty);
            if (hasChanged) HasInteractionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enumerable.First throws InvalidOperationException when no entry has the PZN, so
        /// MedPlanContainsPzn is the test to use first. With duplicates, the first entry in plan
        /// order is returned.
        /// </summary>
        public GalsavanMedPlanBlockEntry MedPlanGetItemByPzn(string pzn)
        {
            return MedPlan.Items.First(item => item.Pzn == pzn);
        }

        /// <summary>
        /// Exact string match. The STU3 send path uses it to flag requests and statements whose PZN
        /// is also on the plan.
        /// </summary>
        public bool MedPlanContainsPzn(string pzn)
        {
            return MedPlan.Items.Any(item => item.Pzn == pzn);
        }

        /// <summary>
        /// Adds without a duplicate check; a duplicated PZN makes CanSynchronizePzn refuse to sync
        /// it.
        /// </summary>
        public void MedPlanAddItem(GalsavanMedPlanBlockEntry item)
        {
            MedPlan.Items.Add(item);
        }

        /// <summary>
        /// Moves item next to otherItem. Example: plan [A, B, C], move A below C. After removal the
        /// plan is [B, C], C is at index 1, so A goes to index 2, giving [B, C, A].
        /// </summary>
        public void MedPlanReorderItem(GalsavanMedPlanBlockEntry item, GalsavanMedPlanBlockEntry otherItem, bool above)
        {
            // If otherItem is not in the plan, IndexOf gives -1. With above=false the item is then
            // inserted at the start; with above=true Insert is asked for index -1, which it
            // rejects with an exception.
            MedPlan.Items.Remove(item);
            // The item is removed before the index is looked up, so the index of otherItem is
            // already shifted. above=false inserts directly after it.
            MedPlan.Items.Insert(MedPlan.Items.IndexOf(otherItem) + (above ? 0 : 1), item);
        }

        /// <summary>
        /// Removes only this entry; other entries with the same PZN stay.
        /// </summary>
        public void MedPlanDeleteItem(GalsavanMedPlanBlockEntry item)
        {
            MedPlan.Items.Remove(item);
        }

        /// <summary>
        /// Removes every plan entry with the PZN.
        /// </summary>
        public void MedPlanDeletePzn(string pzn)
        {
            MedPlan.Items.RemoveAll(item => item.Pzn == pzn);
        }

        /// <summary>
        /// Empties the plan. The medication plan overload of SendToPrimarySystem calls it after a
        /// successful send when the configuration asks for it.
        /// </summary>
        public void MedPlanClear()
        {
            MedPlan.Items.Clear();
        }

        /// <summary>
        /// Pushes the dosage of a form item to the single plan entry with the same PZN.
        /// SynchronizeDosage copies from the given object to the other side; SynchronizeDosageFrom
        /// copies into the given object.
        /// </summary>
        public void SynchronizeDosage(PrescriptionItem item)
        {
            if (CanSynchronizePzn(item.Pzn, out PrescriptionItem _, out GalsavanMedPlanBlockEntry medPlanItem ))
            {
                // Free-text dosages longer than 20 characters are not copied to the plan; only a
                // warning is shown.
                if ((item.Dosage.Mode == DosageMode.FreeText) && (item.Dosage.Text.Length > 20))
                {
                    Dialog.Warning("Dosierung", $"Die Dosierung konnte nicht auf den Medikationsplan übertragen werden, da der Text zu lang ist.");
                }
                else
                {
                    // A new Dosage is built from the item's dosage instead of assigning the same
                    // object to both sides.
                    medPlanItem.Dosage = new GalsavanData.Data.Dosage(item.Dosage);
                }
            }
        }

        /// <summary>
        /// Pushes a plan entry's dosage to the single form item with the same PZN; no text length
        /// limit applies in this direction.
        /// </summary>
        public void SynchronizeDosage(GalsavanMedPlanBlockEntry item)
        {
            if (CanSynchronizePzn(item.Pzn, out PrescriptionItem prescriptionItem, out GalsavanMedPlanBlockEntry _))
            {
                prescriptionItem.Dosage = new GalsavanData.Data.Dosage(item.Dosage);
            }
        }

        /// <summary>
        /// Pulls the plan dosage into the given item. The target is the passed item, which need not
        /// be the pool item CanSynchronizePzn found, only one with the same PZN.
        /// </summary>
        public void SynchronizeDosageFrom(PrescriptionItem item)
        {
            if (CanSynchronizePzn(item.Pzn, out PrescriptionItem _, out GalsavanMedPlanBlockEntry medPlanItem))
            {
                item.Dosage = new GalsavanData.Data.Dosage(medPlanItem.Dosage);
            }
        }

        /// <summary>
        /// Pulls the form item's dosage into the given plan entry. The plan is the target here too,
        /// so the 20-character free-text limit is checked on the source, as in
        /// SynchronizeDosage(PrescriptionItem).
        /// </summary>
        public void SynchronizeDosageFrom(GalsavanMedPlanBlockEntry item)
        {
            if (CanSynchronizePzn(item.Pzn, out PrescriptionItem prescriptionItem, out GalsavanMedPlanBlockEntry _))
            {
                if ((prescriptionItem.Dosage.Mode == DosageMode.FreeText) && (prescriptionItem.Dosage.Text.Length > 20))
                {
                    Dialog.Warning("Dosierung", $"Die Dosierung konnte nicht auf den Medikationsplan übertragen werden, da der Text zu lang ist.");
                }
                else
                {
                    item.Dosage = new GalsavanData.Data.Dosage(prescriptionItem.Dosage);
                }
            }
        }

        /// <summary>
        /// Both out parameters are assigned on every path, so callers can discard either one. The
        /// queries are lazy, so Count and First each enumerate them again.
        /// </summary>
        private bool CanSynchronizePzn(string pzn, out PrescriptionItem prescriptionItem, out GalsavanMedPlanBlockEntry medPlanItem)
        {
            IEnumerable<PrescriptionItem> prescriptionItems = PrescriptionDocuments.SelectMany(document => document.Items).Where(item => item.Pzn == pzn);
            IEnumerable<GalsavanMedPlanBlockEntry> medPlanItems = MedPlan.Items.Where(item => item.Pzn == pzn);
            // Syncing happens only when the PZN appears exactly once on the prescriptions and
            // exactly once in the plan. Duplicates or absences leave both sides untouched.
            if ((prescriptionItems.Count() == 1) && (medPlanItems.Count() == 1))
            {
                prescriptionItem = prescriptionItems.First();
                medPlanItem = medPlanItems.First();
                return true;
            }
            else
            {
                prescriptionItem = null;
                medPlanItem = null;
                return false;
            }
        }

        /// <summary>
        /// Missing patient data from the primary system cancels the send before any background work
        /// starts.
        /// </summary>
        public void SendToPrimarySystem(PrescriptionDocument[] documents, Dictionary<string, byte[]> pdfs, UIElement busyIndicator, bool isNeedMessageSameData)
        {
            #region Bundle

            //  Prüfung, ob R4 oder Stu3 PvsGalsavan verwendet wird
            bool isR4 = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.IsR4 ?? false;

            // After the checks below, exactly one of these two incoming bundles is set, matching
            // isR4.
            Stu3.GalsavanBundlePvsGalsavan stu3BundlePvsGalsavan = null;
            R4.GalsavanBundlePvsGalsavan r4BundlePvsGalsavan = null;

            // The branches below and in the background delegate use this captured flag, so one
            // send works in a single FHIR version.
            if (isR4)
            {
                // A bundle of the other version fails the as-cast and ends the send here with the
                // warning, just like a missing bundle.
                r4BundlePvsGalsavan = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data as R4.GalsavanBundlePvsGalsavan;
                if (r4BundlePvsGalsavan == null)
                {
                    Dialog.Warning("Primärsystem", ErrorRecipeTransferNoPatientData);
                    return;
                }
            }
            else
            {
                stu3BundlePvsGalsavan = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data as Stu3.GalsavanBundlePvsGalsavan;
                if (stu3BundlePvsGalsavan == null)
                {
                    Dialog.Warning("Primärsystem", ErrorRecipeTransferNoPatientData);
                    return;
                }
            }

            #endregion // Bundle

            // This local is assigned inside the background delegate and is not read afterwards in
            // this method.
            int currentBundleHashCode = 0;
            // The pool is read here, on the caller's thread, before the caller empties it.
            string[] pznSource = PrescriptionDocuments.SelectMany(document => document.Items).Select(item => item.Pzn).Distinct().ExceptNull().ToArray();

            // The first delegate builds and saves the bundle while busyIndicator is shown, and
            // returns an anonymous result. The delegate passed to Run receives that result and
            // handles the dialogs, the sent-bundle lists and the pool.
            Async.Create(() =>
            {
                #region Bundle

                // Only the bundle matching isR4 is created; the other stays null and is passed as
                // null to SaveBundleToServer.
                Stu3.GalsavanBundleGalsavanPvs stu3Bundle = null;
                R4.GalsavanBundleGalsavanPvs r4Bundle = null;

                if (isR4)
                {
                    // The outgoing bundle refers back to the incoming one through its identifier,
                    // and carries the fixed device check number that every overload uses.
                    r4Bundle = new R4.GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                    {
                        BundlePvsGalsavanIdentifier = r4BundlePvsGalsavan.Identifier,
                        DeviceNashipCheckNumber = "Y/400/2401/36/672"
                    };
                }
                else
                {
                    stu3Bundle = new Stu3.GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                    {
                        BundlePvsGalsavanIdentifier = stu3BundlePvsGalsavan.Identifier,
                        DeviceNashipCheckNumber = "Y/400/2401/36/672"
                    };
                }

                // Products are fetched once for all PZNs across all documents, not only the ones
                // being sent. The first insurer IKNR of the selected group sets the price context.
                GalsavanProductCollection productsFromDatabase = null;
                // With no PZNs on any form, no lookup is made and productsFromDatabase stays null,
                // so each item gets a null product.
                if (pznSource.Any())
                {
                    // Convert.ToInt32 turns a null IKNR into 0, which is what gets passed when no
                    // insurer group is selected. A selected group with no insurance companies
                    // makes First throw.
                    productsFromDatabase = Singletons.Session.DataServiceClient.GetProductsByPzn(pznSource, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies.First().Iknr));
                }

                // Only the passed documents become requests, in array order. Pool forms that are
                // not in the array count only for the product lookup.
                foreach (PrescriptionDocument document in documents)
                {
                    Stu3.GalsavanDocumentReference stu3DocumentReference = null;
                    R4.GalsavanDocumentReference r4CoverSheet = null;
                    R4.GalsavanDocumentReference r4DocumentReferencePatientenausdruckERezept = null;

                    if (isR4)
                    {
                        // R4 documents get a cover sheet, except for electronic prescriptions
                        // unless this application is configured to create them. Electronic ones
                        // also get a patient printout reference.
                        if (document.Type != PrescriptionType.InsuredElectronic || (document.Type == PrescriptionType.InsuredElectronic && Config.App.UseGalsavanForCreationElectronicPrescription))
                        {
                            // The PDF is looked up by document identifier, and a missing key
                            // throws. A null PDF gives a size of 0.
                            r4CoverSheet = PrescriptionModel.FhirHelper.CreateR4DocumentReference(r4BundlePvsGalsavan, r4Bundle, GalsavanDocumentReferenceContentType.Pdf, document.Type == PrescriptionType.InsuredElectronic ? R4.GalsavanDocumentReferenceDocumentType.PatientResourceBundle : R4.GalsavanDocumentReferenceDocumentType.CoverSheet, pdfs[document.Identifier], pdfs[document.Identifier]?.Length ?? 0, document);

                            if (document.Type == PrescriptionType.InsuredElectronic)
                            {
                                // This reference gets the same PDF bytes.
                                // CreateR4DocumentReference swaps in the signed bundle only for
                                // the PatientResourceBundle type, so the reference above carries
                                // the signed bundle while this one keeps the PDF.
                                r4DocumentReferencePatientenausdruckERezept = PrescriptionModel.FhirHelper.CreateR4DocumentReference(r4BundlePvsGalsavan, r4Bundle, GalsavanDocumentReferenceContentType.Pdf, R4.GalsavanDocumentReferenceDocumentType.PatientNoteERecipe, pdfs[document.Identifier], pdfs[document.Identifier]?.Length ?? 0, document);
                            }
                        }
                    }
                    else
                    {
                        // In STU3, unlike R4, a null PDF entry throws at .Length.
                        stu3DocumentReference = PrescriptionModel.FhirHelper.CreateStu3DocumentReference(stu3BundlePvsGalsavan, stu3Bundle, GalsavanDocumentReferenceContentType.Pdf, document.Type == PrescriptionType.InsuredElectronic ? Stu3.GalsavanDocumentReferenceDocumentType.PatientResourceBundle : Stu3.GalsavanDocumentReferenceDocumentType.CoverSheet, pdfs[document.Identifier], pdfs[document.Identifier].Length);
                    }

                    // Structured forms are sent item by item; free-text forms are sent from their
                    // FreeText fields instead of their items.
                    if (!document.IsFreeText)
                    {
                        // DiGA forms get a medication only in R4. In STU3 a DiGA form adds no
                        // medication or request, only its document reference.
                        if (document.Type != PrescriptionType.DiGA)
                        {
                            // Each item becomes one medication and one request; in STU3 a known
                            // product also adds a medication statement.
                            foreach (PrescriptionItem item in document.Items)
                            {
                                // The product is matched by package id. When there is none, the
                                // helpers write a free-text or HMV medication instead of a PZN
                                // medication.
                                GalsavanProduct product = productsFromDatabase?.FirstOrDefault(p => p.Packages.Any(package => package.Id == item.Package.Id));

                                string medicationIdentifier = null;
                                if (isR4)
                                {
                                    // The medication is created first because the request refers
                                    // to it by the identifier returned here.
                                    medicationIdentifier = PrescriptionModel.FhirHelper.CreateR4MedicationPZN(item, product, r4Bundle);
                                    // The same patient date is parsed for every item; a null date
                                    // gives a request without AuthoredOn.
                                    PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, item, r4BundlePvsGalsavan, r4Bundle, medicationIdentifier, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, r4DocumentReferencePatientenausdruckERezept);
                                }
                                else
                                {
                                    medicationIdentifier = PrescriptionModel.FhirHelper.CreateStu3MedicationPZN(item, product, stu3Bundle);
                                    // STU3 requests record whether the plan lists this PZN, read
                                    // from the live plan during the background work.
                                    PrescriptionModel.FhirHelper.CreateStu3MedicationRequest(document, item, stu3BundlePvsGalsavan, stu3Bundle, medicationIdentifier, Patient.Date?.ToDateTime("dd.MM.yy"), MedPlanContainsPzn(item.Pzn));
                                    // Statements are written only for products found in the
                                    // database. Unknown products get the HMV medication and a
                                    // request only.
                                    if (product != null)
                                    {
                                        PrescriptionModel.FhirHelper.CreateStu3MedicationStatement(document, item, stu3BundlePvsGalsavan, stu3Bundle, medicationIdentifier, MedPlanContainsPzn(item.Pzn));
                                    }
                                }
                            }
                        }
                        else if (isR4)
                        {
                            #region HAT DiGA

                            // A DiGA form is sent from its first item only; further items on it
                            // produce nothing.
                            PrescriptionItem digaItem = document.Items.FirstOrDefault();
                            string digaMedicationPZN = null;
                            // The DiGA module is found by the PZN of the document's first item
                            // among all cached prescription units.
                            GalsavanDigaModule module = DataLookup.DigaCache.SelectMany(diga => diga.Modules.ToArray()).FirstOrDefault(m => m.PrescriptionUnits.FirstOrDefault(unit => unit.Pzn == digaItem.Pzn) != null);
                            // The DiGA medication's identifier links the request to it, the same
                            // way the PZN identifier does for ordinary items.
                            digaMedicationPZN = PrescriptionModel.FhirHelper.CreateR4MedicationDiGA(digaItem, module, r4Bundle);
                            PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, digaItem, r4BundlePvsGalsavan, r4Bundle, digaMedicationPZN, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, r4DocumentReferencePatientenausdruckERezept);

                            #endregion
                        }

                    }
                    else if (isR4)
                    {
                        // R4 free-text forms take one of three paths by type: green, electronic,
                        // or the three-block layout used by the other types.
                        R4.GalsavanMedicationFreeText r4MedicationFreeText = null;
                        if (document.Type == PrescriptionType.Green)
                        {
                            // The six green free-text lines are joined with line breaks, and empty
                            // lines are skipped.
                            r4MedicationFreeText = PrescriptionModel.FhirHelper.CreateR4MedicationFreeText((document.FreeText1.IsNullOrEmpty() ? String.Empty : document.FreeText1) + (document.FreeText2.IsNullOrEmpty() ? String.Empty : Environment.NewLine + document.FreeText2) +
                                (document.FreeText3.IsNullOrEmpty() ? String.Empty : Environment.NewLine + document.FreeText3) + (document.FreeText4.IsNullOrEmpty() ? String.Empty : Environment.NewLine + document.FreeText4) +
                                (document.FreeText5.IsNullOrEmpty() ? String.Empty : Environment.NewLine + document.FreeText5) + (document.FreeText6.IsNullOrEmpty() ? String.Empty : Environment.NewLine + document.FreeText6), null, r4Bundle);
                            // Green forms pass neither a dosage nor an amount. The request
                            // therefore gets no dosage instructions, and its amount comes from the
                            // leading number of the joined text, or is 1. No patient printout
                            // reference is linked.
                            PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, null, r4BundlePvsGalsavan, r4Bundle, r4MedicationFreeText.Identifier, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, null, medicationFreeTextDescription: r4MedicationFreeText.Description);
                        }
                        else if (document.Type == PrescriptionType.InsuredElectronic)
                        {
                            // Electronic free text uses its own fields for text, pharmaceutical
                            // form and amount, instead of the FreeText1 to FreeText6 lines.
                            r4MedicationFreeText = PrescriptionModel.FhirHelper.CreateR4MedicationFreeText(document.ElectronicFreeText, document.ElectronicFreeTextPharmForm, r4Bundle);
                            // The dosage text and mode come from the form's first item, while the
                            // description and amount come from the electronic fields.
                            PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, null, r4BundlePvsGalsavan, r4Bundle, r4MedicationFreeText.Identifier, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, r4DocumentReferencePatientenausdruckERezept, medicationFreeTextDescription: r4MedicationFreeText.Description, medicationFreeTextDosage: document.Items.FirstOrDefault().Dosage.ToPrescriptionString(document.Type == PrescriptionType.Narcotic), medicationFreeTextAmount: document.ElectronicFreeTextAmount, medicationFreeDosageMode: document.Items?.FirstOrDefault()?.Dosage?.Mode ?? GalsavanData.Data.DosageMode.NotSelected);
                        }
                        else
                        {
                            // Each of the up to three blocks uses an odd FreeText field as its
                            // description, the next even field as its dosage, and the matching odd
                            // Amount. Every block becomes its own medication and request.
                            DosageMode medicationFreeDosageMode = DosageMode.NotSelected;
                            if (document.HasItems1FreeText)
                            {
                                r4MedicationFreeText = PrescriptionModel.FhirHelper.CreateR4MedicationFreeText(document.FreeText1, null, r4Bundle);
                                // Each free-text block takes the dosage mode of the item at the
                                // same position. If there is no such item, the mode from the
                                // previous block is kept.
                                if ((document.Items != null) && (document.Items.Count >= 1)) medicationFreeDosageMode = document.Items[0].Dosage?.Mode ?? DosageMode.NotSelected;
                                // The cover sheet links every block's request, but no patient
                                // printout reference is passed for these types.
                                PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, null, r4BundlePvsGalsavan, r4Bundle, r4MedicationFreeText.Identifier, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, null, medicationFreeTextDescription: r4MedicationFreeText.Description, medicationFreeTextDosage: document.FreeText2, medicationFreeTextAmount: document.FreeText1Amount, medicationFreeDosageMode);
                            }

                            if (document.HasItems2FreeText)
                            {
                                r4MedicationFreeText = PrescriptionModel.FhirHelper.CreateR4MedicationFreeText(document.FreeText3, null, r4Bundle);
                                if ((document.Items != null) && (document.Items.Count >= 2)) medicationFreeDosageMode = document.Items[1].Dosage?.Mode ?? DosageMode.NotSelected;
                                PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, null, r4BundlePvsGalsavan, r4Bundle, r4MedicationFreeText.Identifier, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, null, medicationFreeTextDescription: r4MedicationFreeText.Description, medicationFreeTextDosage: document.FreeText4, medicationFreeTextAmount: document.FreeText3Amount, medicationFreeDosageMode);
                            }

                            if (document.HasItems3FreeText)
                            {
                                if ((document.Items != null) && (document.Items.Count >= 3)) medicationFreeDosageMode = document.Items[2].Dosage?.Mode ?? DosageMode.NotSelected;
                                r4MedicationFreeText = PrescriptionModel.FhirHelper.CreateR4MedicationFreeText(document.FreeText5, null, r4Bundle);
                                PrescriptionModel.FhirHelper.CreateR4MedicationRequest(document, null, r4BundlePvsGalsavan, r4Bundle, r4MedicationFreeText.Identifier, Patient.Date?.ToDateTime("dd.MM.yy"), r4CoverSheet, null, medicationFreeTextDescription: r4MedicationFreeText.Description, medicationFreeTextDosage: document.FreeText6, medicationFreeTextAmount: document.FreeText5Amount, medicationFreeDosageMode);
                            }
                        }
                    }
                    else
                    {
                        // STU3 sends a free-text form as one medication covering all six lines.
                        // The amounts are prefixed without a space, e.g. FreeText1 Salbe with
                        // amount 2 becomes 2xSalbe.
                        string medicationIdentifier = PrescriptionModel.FhirHelper.CreateStu3MedicationFreeText(document, stu3Bundle);
                        // One request per free-text form, with the plan flag set to false.
                        PrescriptionModel.FhirHelper.CreateStu3MedicationRequest(document, null, stu3BundlePvsGalsavan, stu3Bundle, medicationIdentifier, Patient.Date?.ToDateTime("dd.MM.yy"), false);
                    }

                    // STU3 links medications to the document reference after the document's
                    // requests are created; R4 links request identifiers inside
                    // CreateR4MedicationRequest instead.
                    if (!isR4)
                    {
                        // Every medication in the bundle so far is attached, including those from
                        // earlier documents in the loop.
                        stu3DocumentReference.MedicationRequestExternalIdetifiers.AddRange(stu3Bundle.Medications.Select(medication => medication.ExternalIdentifier));
                    }
                }

                if (isR4)
                {
                    // The bundle hash is used to spot a repeated send of identical data. It
                    // depends on how the bundle types implement GetHashCode.
                    currentBundleHashCode = r4Bundle?.GetHashCode() ?? 0;
                }
                else
                {
                    currentBundleHashCode = stu3Bundle?.GetHashCode() ?? 0;
                }

                // When the data is the same, empty placeholder bundles are returned and nothing is
                // sent to the server.
                if (SentBundleHashCode == currentBundleHashCode)
                {
                    // The placeholder bundles are built with an empty base URL and are never
                    // saved. The result delegate returns early for same data, so they are not
                    // recorded either.
                    return new { IsSameData = true, IsR4 = isR4, Stu3Bundle = new Stu3.GalsavanBundleGalsavanPvs(string.Empty), R4Bundle = new R4.GalsavanBundleGalsavanPvs(string.Empty), Result = new ValbeRia.Fhir.FhirOperationResult() };
                }

                // SaveBundleToServer gets both bundles, one of them null, together with the IsR4
                // flag read again from the bundle data at this moment.
                return new { IsSameData = false, IsR4 = isR4, Stu3Bundle = stu3Bundle, R4Bundle = r4Bundle, Result = Singletons.Session.CreateFhirClient(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData, out FhirConnectionData _).SaveBundleToServer(stu3Bundle, r4Bundle, Singletons.ViewModels.MainWindow.PatientModel.BundleData.IsR4) }; // SaveBundleToServer
                #endregion
            }).BusyIndicator(busyIndicator).Run(result =>
            {
                // The same-data case shows a message that depends on the caller's flag, and then
                // ends without recording anything.
                if (result.IsSameData && isNeedMessageSameData)
                {
                    Dialog.Warning("Primärsystem", "Die Daten wurde bereits ans Primärsystem übergeben.");
                    return;
                }
                if (result.IsSameData && !isNeedMessageSameData)
                {
                    Dialog.Warning("Rezept", "Das Rezept wurde ausgedruckt.");
                    return;
                }

                // The bundle is recorded as sent and its hash stored even if the server reported
                // an error.
                if (result.IsR4)
                {
                    Singletons.ViewModels.MainWindow.PatientModel.SentR4Bundles.Add(result.R4Bundle);
                    // Storing the hash lets the next call with identical data stop at the
                    // same-data check before anything is saved.
                    SentBundleHashCode = result.R4Bundle.GetHashCode();
                }
                else
                {
                    Singletons.ViewModels.MainWindow.PatientModel.SentStu3Bundles.Add(result.Stu3Bundle);
                    SentBundleHashCode = result.Stu3Bundle.GetHashCode();
                }

                // Only InvalidApiUsage counts as a failure here. Any other state leads to the
                // success message and, if configured, to removal of the sent forms.
                if (result.Result.State == ValbeRia.Fhir.FhirOperationState.InvalidApiUsage)
                {
                    Dialog.Error($"Das Rezept konnte nicht an das Primärsystem übermittelt werden.\r\n{result.Result.Message?.Trim()}");
                }
                else
                {
                    // The name and the preposition are chosen together so that the German sentence
                    // reads correctly for either target system.
                    string primarySystemName = Config.App.IsValdaza ? "ValdaZa PRiM" : "PVS";
                    string transferPartSentence = primarySystemName == "ValdaZa PRiM" ? "an" : "an das";

                    // Example: one document gives "Das E-Rezept wurde ...", two give "Die
                    // E-Rezepte wurden ...". The count covers all sent forms, electronic or not.
                    string sentenceMessage = $"{(documents.Length == 1 ? "Das E-Rezept" : "Die E-Rezepte")} wurde{(documents.Length == 1 ? string.Empty : "n")} erfolgreich versendet und {transferPartSentence} {primarySystemName} für die Archivierung übergeben.";
                    // The general message is used only when none of the sent forms is electronic.
                    if (!documents.Any(x => x.Type == PrescriptionType.InsuredElectronic))
                    {
                        Dialog.Information("Primärsystem", "Das Rezept wurde an das Primärsystem übermittelt.");
                    }
                    else
                    {
                        Dialog.Information("Information", sentenceMessage);
                    }

                    if (Config.Database.FhirDeleteBundleIfEmpty)
                    {
                        // The sent documents are removed only when the configuration asks for it.
                        // The bundle is cleared when nothing is left.
                        PrescriptionDocuments.RemoveRange(documents);

                        // Refreshed after the pool has changed, so the product details reflect the
                        // removed forms.
                        Singletons.ViewModels.ContentProductDetails.Refresh();
                        Singletons.Views.MainWindow.PopupPresenter.FindPopup<PopupPrescription>()?.Close();
                        // The incoming bundle is cleared only when neither forms nor plan entries
                        // remain, or in DiGA mode without an active licence, where the flag reads
                        // false regardless.
                        if (!HasDocumentsOrMedPlanItems) Singletons.ViewModels.MainWindow.PatientModel.ClearBundle();
                    }
                }
            });
        }

        /// <summary>
        /// This sends the medication plan. Each carrier segment becomes its own document reference,
        /// and the plan PDF is added last. medPlanPdf must not be null.
        /// </summary>
        public void SendToPrimarySystem(string[] carrierSegments, string[] carrierSegmentsEMP, byte[] medPlanPdf, UIElement busyIndicator)
        {
            // Same version selection and incoming-bundle check as the form overload; no PZN lookup
            // or hash check follows.
            bool isR4 = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.IsR4 ?? false;

            ValbeRia.Fhir.Entities.Stu3.GalsavanBundlePvsGalsavan stu3BundlePvsGalsavan = null;
            ValbeRia.Fhir.Entities.R4.GalsavanBundlePvsGalsavan r4BundlePvsGalsavan = null;

            if (isR4)
            {
                r4BundlePvsGalsavan = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data as ValbeRia.Fhir.Entities.R4.GalsavanBundlePvsGalsavan;
                if (r4BundlePvsGalsavan == null)
                {
                    Dialog.Warning("Primärsystem", ErrorRecipeTransferNoPatientData);
                    return;
                }
            }
            else
            {
                stu3BundlePvsGalsavan = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data as ValbeRia.Fhir.Entities.Stu3.GalsavanBundlePvsGalsavan;
                if (stu3BundlePvsGalsavan == null)
                {
                    Dialog.Warning("Primärsystem", ErrorRecipeTransferNoPatientData);
                    return;
                }
            }

            // Every call builds and saves a new bundle. Unlike the form overload, there is no
            // same-data check and no hash is stored.
            Async.Create(() =>
            {
                ValbeRia.Fhir.Entities.Stu3.GalsavanBundleGalsavanPvs stu3Bundle = null;
                ValbeRia.Fhir.Entities.R4.GalsavanBundleGalsavanPvs r4Bundle = null;

                if (isR4)
                {
                    r4Bundle = new ValbeRia.Fhir.Entities.R4.GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                    {
                        BundlePvsGalsavanIdentifier = r4BundlePvsGalsavan.Identifier,
                        DeviceNashipCheckNumber = "Y/400/2401/36/672"
                    };
                }
                else
                {
                    stu3Bundle = new ValbeRia.Fhir.Entities.Stu3.GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                    {
                        BundlePvsGalsavanIdentifier = stu3BundlePvsGalsavan.Identifier,
                        DeviceNashipCheckNumber = "Y/400/2401/36/672"
                    };
                }

                // Each segment becomes one Application reference. The type differs per loop: in R4
                // it is CarrierSegmentExclusively here and CarrierSegment below; in STU3 it is
                // CarrierSegment here and CarrierSegmentEmp below.
                foreach (string cs in carrierSegments)
                {
                    if (isR4)
                    {
                        // The size passed is the character count of the string, not the byte count
                        // after the ANSI conversion.
                        PrescriptionModel.FhirHelper.CreateR4DocumentReference(r4BundlePvsGalsavan, r4Bundle, GalsavanDocumentReferenceContentType.Application, R4.GalsavanDocumentReferenceDocumentType.CarrierSegmentExclusively, cs.ToAnsiBytes(), cs.Length);
                    }
                    else
                    {
                        PrescriptionModel.FhirHelper.CreateStu3DocumentReference(stu3BundlePvsGalsavan, stu3Bundle, GalsavanDocumentReferenceContentType.Application, ValbeRia.Fhir.Entities.Stu3.GalsavanDocumentReferenceDocumentType.CarrierSegment, cs.ToAnsiBytes(), cs.Length);
                    }

                }

                foreach (string cs in carrierSegmentsEMP)
                {
                    if (isR4)
                    {
                        PrescriptionModel.FhirHelper.CreateR4DocumentReference(r4BundlePvsGalsavan, r4Bundle, GalsavanDocumentReferenceContentType.Application, R4.GalsavanDocumentReferenceDocumentType.CarrierSegment, cs.ToAnsiBytes(), cs.Length);
                    }
                    else
                    {
                        PrescriptionModel.FhirHelper.CreateStu3DocumentReference(stu3BundlePvsGalsavan, stu3Bundle, GalsavanDocumentReferenceContentType.Application, ValbeRia.Fhir.Entities.Stu3.GalsavanDocumentReferenceDocumentType.CarrierSegmentEmp, cs.ToAnsiBytes(), cs.Length);
                    }
                }

                if (isR4)
                {
                    // The plan PDF gets its own cover-sheet type in R4.
                    PrescriptionModel.FhirHelper.CreateR4DocumentReference(r4BundlePvsGalsavan, r4Bundle, GalsavanDocumentReferenceContentType.Pdf, R4.GalsavanDocumentReferenceDocumentType.CoverSheetMedicationPlan, medPlanPdf, medPlanPdf.Length);
                }
                else
                {
                    // In STU3 the PDF reference uses the CarrierSegment type with Pdf content.
                    PrescriptionModel.FhirHelper.CreateStu3DocumentReference(stu3BundlePvsGalsavan, stu3Bundle, GalsavanDocumentReferenceContentType.Pdf, ValbeRia.Fhir.Entities.Stu3.GalsavanDocumentReferenceDocumentType.CarrierSegment, medPlanPdf, medPlanPdf.Length);
                }

                return new { IsR4 = isR4, Stu3Bundle = stu3Bundle, R4Bundle = r4Bundle, Result = Singletons.Session.CreateFhirClient(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData, out FhirConnectionData _).SaveBundleToServer(stu3Bundle, r4Bundle, Singletons.ViewModels.MainWindow.PatientModel.BundleData.IsR4) };
            }).BusyIndicator(busyIndicator).Run(result =>
            {
                // The bundle is recorded whatever the save result, and the stored hash is not
                // changed.
                if (result.IsR4)
                {
                    Singletons.ViewModels.MainWindow.PatientModel.SentR4Bundles.Add(result.R4Bundle);
                }
                else
                {
                    Singletons.ViewModels.MainWindow.PatientModel.SentStu3Bundles.Add(result.Stu3Bundle);
                }

                // Same failure rule as the form overload: only InvalidApiUsage shows the error.
                if (result.Result.State == ValbeRia.Fhir.FhirOperationState.InvalidApiUsage)
                {
                    Dialog.Error($"Der Medikationsplan konnte nicht an das Primärsystem übermittelt werden.\r\n{result.Result.Message?.Trim()}");
                }
                else
                {
                    Dialog.Information("Primärsystem", "Der Medikationsplan wurde an das Primärsystem übermittelt.");

                    if (Config.Database.FhirDeleteBundleIfEmpty)
                    {
                        // The whole plan is cleared after the send, not only some entries;
                        // HasMedPlanItems follows through the collection handler.
                        MedPlanClear();

                        Singletons.ViewModels.ContentProductDetails.Refresh();
                        Singletons.Views.MainWindow.PopupPresenter.FindPopup<PopupMedPlan>()?.Close();
                        if (!HasDocumentsOrMedPlanItems) Singletons.ViewModels.MainWindow.PatientModel.ClearBundle();
                    }
                }
            });
        }

        /// <summary>
        /// This sends a single item. Items without a package are sent as HMV medication data, and
        /// no medication request is created.
        /// </summary>
        public void SendToPrimarySystem(PrescriptionItem item, UIElement busyIndicator)
        {
            FhirOperationResult fhirOperationResult = null;

            #region Bundle

            //  Prüfung, ob R4 oder Stu3 PvsGalsavan verwendet wird
            bool isR4 = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.IsR4 ?? false;

            Stu3.GalsavanBundlePvsGalsavan stu3BundlePvsGalsavan = null;
            R4.GalsavanBundlePvsGalsavan r4BundlePvsGalsavan = null;

            if (isR4)
            {
                r4BundlePvsGalsavan = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data as R4.GalsavanBundlePvsGalsavan;
                if (r4BundlePvsGalsavan == null)
                {
                    Dialog.Warning("Primärsystem", ErrorRecipeTransferNoPatientData);
                    return;
                }
            }
            else
            {
                stu3BundlePvsGalsavan = Singletons.ViewModels.MainWindow.PatientModel.BundleData?.Data as Stu3.GalsavanBundlePvsGalsavan;
                if (stu3BundlePvsGalsavan == null)
                {
                    Dialog.Warning("Primärsystem", ErrorRecipeTransferNoPatientData);
                    return;
                }
            }

            #endregion // Bundle

            // Unlike the other overloads, no medication request is built from the item. Only
            // medication data is built, plus a statement for a known product in STU3.
            Async.Create(() =>
            {
                fhirOperationResult = new FhirOperationResult();
                #region Bundle

                Stu3.GalsavanBundleGalsavanPvs stu3Bundle = null;
                R4.GalsavanBundleGalsavanPvs r4Bundle = null;

                if (isR4)
                {
                    r4Bundle = new R4.GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                    {
                        BundlePvsGalsavanIdentifier = r4BundlePvsGalsavan.Identifier,
                        DeviceNashipCheckNumber = "Y/400/2401/36/672"
                    };
                }
                else
                {
                    stu3Bundle = new Stu3.GalsavanBundleGalsavanPvs(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData.BaseUrl)
                    {
                        BundlePvsGalsavanIdentifier = stu3BundlePvsGalsavan.Identifier,
                        DeviceNashipCheckNumber = "Y/400/2401/36/672"
                    };
                }

                #endregion // Bundle

                #region MedicationRequest and Medication

                Stu3.GalsavanMedication stu3Medication = null;
                R4.GalsavanMedicationPZN r4MedicationPZN = null;
                string medicationIdentifier = null;

                // With a package, a database product is looked up by its PZN and package id;
                // without one, the item is sent as HMV data.
                if (item.Package != null)
                {
                    // The product lookup uses the same insurer IKNR rule as the multi-document
                    // send.
                    GalsavanProduct product = Singletons.Session.DataServiceClient.GetProductsByPzn(new[] { item.Package.Pzn }, Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies.First().Iknr))?.FirstOrDefault(p => p.Packages.Any(package => package.Id == item.Package.Id));

                    if (isR4)
                    {
                        // If the lookup found no product, CreateR4MedicationPZN writes an HMV
                        // free-text medication instead.
                        medicationIdentifier = PrescriptionModel.FhirHelper.CreateR4MedicationPZN(item, product, r4Bundle);

                    }
                    else
                    {
                        medicationIdentifier = PrescriptionModel.FhirHelper.CreateStu3MedicationPZN(item, product, stu3Bundle);
                        if (product != null)
                        {
                            // A temporary form is created only to pass a type to the statement:
                            // Narcotic for BTM products, Insured otherwise. It is not added to the
                            // pool.
                            PrescriptionModel.FhirHelper.CreateStu3MedicationStatement(new PrescriptionDocument(product.DispensingType == GalsavanDispensingType.BTM ? PrescriptionType.Narcotic : PrescriptionType.Insured), item, stu3BundlePvsGalsavan, stu3Bundle, medicationIdentifier, MedPlanContainsPzn(item.Pzn));
                        }

                    }
                }
                else
                {
                    if (isR4)
                    {
                        #region MedicationFreeText

                        // Without a package, R4 HMV data goes into MedicationPZNs with an external
                        // identifier. CreateR4MedicationPZN, by contrast, puts HMV data for
                        // unknown products into MedicationFreeTexts.
                        r4MedicationPZN = new R4.GalsavanMedicationPZN
                        {
                            ExternalIdentifier = ZalvoVel.Create.Guid(),
                            HmvClassificationCode = item.HmvProduct?.HmvClassificationCode,
                            HmvProductCode = item.HmvProduct?.HmvProductCode,
                            HmvProductName = item.HmvProduct?.Name,
                            HmvCondition = item.HmvProduct?.Condition,
                            HmvPeriod = item.HmvProduct?.Period,
                            HmvJustification = item.HmvProduct?.Justification
                        };

                        r4Bundle.MedicationPZNs.Add(r4MedicationPZN);

                        #endregion // MedicationFreeText

                    }
                    else
                    {
                        #region Medication

                        // The STU3 HMV medication has the same fields as the one
                        // CreateStu3MedicationPZN writes for unknown products.
                        stu3Medication = new Stu3.GalsavanMedication
                        {
                            ExternalIdentifier = ZalvoVel.Create.Guid(),
                            HmvClassificationCode = item.HmvProduct?.HmvClassificationCode,
                            HmvProductCode = item.HmvProduct?.HmvProductCode,
                            HmvProductName = item.HmvProduct?.Name,
                            HmvCondition = item.HmvProduct?.Condition,
                            HmvPeriod = item.HmvProduct?.Period,
                            HmvJustification = item.HmvProduct?.Justification
                        };

                        stu3Bundle.Medications.Add(stu3Medication);

                        #endregion // Medication
                    }
                }

                #endregion // MedicationRequest and Medication

                // Same save call as in the other overloads.
                return new { IsR4 = isR4, Stu3Bundle = stu3Bundle, R4Bundle = r4Bundle, Result = Singletons.Session.CreateFhirClient(Singletons.ViewModels.MainWindow.PatientModel.BundleConnectionData, out FhirConnectionData _).SaveBundleToServer(stu3Bundle, r4Bundle, Singletons.ViewModels.MainWindow.PatientModel.BundleData.IsR4) };
            }).BusyIndicator(busyIndicator).Run(result =>
            {
                // The bundle is recorded whatever the result. No success dialog is shown and the
                // pool is not changed.
                if (result.IsR4)
                {
                    Singletons.ViewModels.MainWindow.PatientModel.SentR4Bundles.Add(result.R4Bundle);
                }
                else
                {
                    Singletons.ViewModels.MainWindow.PatientModel.SentStu3Bundles.Add(result.Stu3Bundle);
                }

                if (result.Result.State == ValbeRia.Fhir.FhirOperationState.InvalidApiUsage)
                {
                    Dialog.Error($"Die Datenübergabe an das Primärsystem ist fehlgeschlagen.\r\n{result.Result.Message?.Trim()}");
                }
            });
        }

        #endregion

        #region Print

        /// <summary>
        /// Returns the first failed check as a message, so the order of the checks decides which
        /// problem the user sees first.
        /// </summary>
        public string GetPrintValidatorMessage()
        {
            // Palliative, emergency, Valdaza and DiGA modes skip every check. null means printing
            // is allowed.
            if (!Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsValdaza && !Config.App.IsDigaMode)
            {
                // Login comes first because the following checks read the session user.
                if (!Singletons.Session.Current.IsLoggedIn) return "Sie müssen angemeldet sein, um verordnen zu können.";
                if ((Config.ViewState.CurrentUiConfig.License?.IsActive != true) && !Config.App.IsPalliative && !Config.App.IsEmergency && !Config.App.IsValdaza && !Config.App.IsDigaMode) return "Sie müssen eine data4doc Lizenz besitzen, um verordnen zu können.";
                // The BSNR is taken from the user's selected business unit; having no selected
                // unit counts as a missing BSNR.
                if (Singletons.Session.Current.User.SelectedBusinessUnit?.Bsnr == null) return "Es muss eine BSNR für die ausgewählte Organisation hinterlegt sein, um verordnen zu können.";
                if (Singletons.Session.Current.User.EffectiveLanr == null) return "Es muss eine LANR hinterlegt sein, um verordnen zu können.";
                // App.BundleNoValidation skips only the bundle matching below; the login, licence,
                // BSNR and LANR checks above still apply.
                if (!App.BundleNoValidation)
                {
                    List<string> bundleConditionList = new List<string>();
                    // A BSNR or LANR supplied by the bundle must match the logged-in user;
                    // otherwise the user is asked to log in with those values.
                    if (Singletons.ViewModels.MainWindow.PatientModel.BundleBsnr != null) if ((Singletons.ViewModels.MainWindow.PatientModel.BundleBsnr != Singletons.Session.Current.User.SelectedBusinessUnit?.Bsnr)) bundleConditionList.Add("BSNR " + Singletons.ViewModels.MainWindow.PatientModel.BundleBsnr);
                    if ((Singletons.ViewModels.MainWindow.PatientModel.BundleLanr != null) && (Singletons.ViewModels.MainWindow.PatientModel.BundleLanr != Singletons.Session.Current.User.EffectiveLanr)) bundleConditionList.Add("LANR " + Singletons.ViewModels.MainWindow.PatientModel.BundleLanr);
                    // When the bundle gives no LANR and the user lacks the IsDalverex flag, the
                    // BSNR of the selected business unit must be among the business units of the
                    // selected assigned user.
                    if ((Singletons.ViewModels.MainWindow.PatientModel.BundleLanr == null) && !Singletons.Session.Current.User.IsDalverex)
                    {
                        // Ist die BSNR/LANR vom Patienten in der AssignedUser-Tabelle vorhanden?
                        if (Singletons.Session.Current.User.SelectedAssignedUser.BusinessUnits.FirstOrDefault(b => b.Bsnr == Singletons.Session.Current.User.SelectedBusinessUnit?.Bsnr) == null) bundleConditionList.Add("BSNR " + Singletons.Session.Current.User.SelectedAssignedUser.Bsnr);
                    }

                    // Example: two mismatches produce "BSNR x und LANR y".
                    if (bundleConditionList.Any()) return "Sie müssen sich mit " + Wording.JoinStrings(", ", " und ", bundleConditionList.ToArray()) + " anmelden, um verordnen zu können.";
                }
            }
            // Any non-null result is the message of the first failed check.
            return null;
        }

        #endregion // Print

        #region ElectronicPrescription

        /// <summary>
        /// Copies the first item's dosage note to each electronic form, whether or not the note is
        /// selected. CreateR4MedicationRequest then uses a non-empty ElectronicNote in place of the
        /// dosage note.
        /// </summary>
        public void RefreshElectronicNotes()
        {
            foreach (PrescriptionDocument document in PrescriptionDocuments.Where(elem => elem.Type == PrescriptionType.InsuredElectronic))
            {
                // A form without items, or an item without a dosage, sets the note to null.
                document.ElectronicNote = document.Items.FirstOrDefault()?.Dosage?.Note;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The first matching branch sets the default form. Later steps may add or remove the
        /// electronic form or switch to it. The order of the branches sets the priority, e.g. a BTM
        /// product is Narcotic even if it is also Thalidomide.
        /// </summary>
        public static void GetPrescriptionType(GalsavanData.DataService.Entities.GalsavanProduct product, GalsavanData.DataService.Entities.GalsavanProductThin productThin, GalsavanData.DataService.Entities.GalsavanProductPackage package, out PrescriptionType type, out PrescriptionType[] validTypes)
        {
            // Being static, the method reads the patient from the main window's prescription
            // model. This flag matters only in the three branches that choose between Private and
            // Insured.
            bool isPrivateHealthInsuranceOrSelfPayor = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient?.InsuranceProvider.EqualsAny(PatientInsuranceProvider.PrivateHealthInsurance, PatientInsuranceProvider.SelfPayor) == true;
            // The bandage branches come first, so a bandage is handled here even if it is also BTM
            // or thalidomide.
            if (product.IsBandage && package.IsOtherProductForWoundTreatment)
            {
                // Wenn Produkt zur Wundbehandlung und Zusatzprodukt, dann immer Privat
                type = PrescriptionType.Private;
                validTypes = new[] { PrescriptionType.Private, PrescriptionType.Green };
            }
            else if (product.IsBandage && !package.IsOtherProductForWoundTreatment)
            {
                // Wenn Produkt zur Wundbehandlung und kein Zusatzprodukt, dann immer Rot
                type = PrescriptionType.Insured;
                validTypes = new[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic };
            }
            else if (product.DispensingType == GalsavanDispensingType.BTM)
            {
                // Wenn Dispensierung BTM, dann immer Betäubungsmittel
                type = PrescriptionType.Narcotic;
                // BTM allows no other form type. The electronic step below does not add one
                // either, because the dispensing type is not Yes and the type is neither Private
                // nor Green.
                validTypes = new[] { PrescriptionType.Narcotic };
            }
            else if (product.IsThalidomide)
            {
                // Wenn Thalidomid, dann immer Contergan
                type = PrescriptionType.Thalidomide;
                validTypes = new[] { PrescriptionType.Thalidomide };
            }
            else if (product.IsNegative)
            {
                // Wenn Negativliste, dann immer Privat
                type = PrescriptionType.Private;
                // Example: a negative-list product ends with Private as its type and Private,
                // Green and InsuredElectronic as valid types, unless one of the exclusions below
                // removes the electronic form again.
                validTypes = new[] { PrescriptionType.Private, PrescriptionType.Green };
            }
            else if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.HaevgContractId == "AWH_01"
                && product.DispensingType == GalsavanDispensingType.Yes
                && Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup != null
                && Singletons.ViewModels.MainWindow.PatientModel.Patient?.Birthday?.AsDate() is DateTime birthday
                && birthday.CalculateAgeFromBirthday() < 18)
            {
                // Example: with this contract id, a dispensable product, a selected insurer group
                // and a patient aged 15, the type is Insured. It is Private instead for private or
                // self-paying patients, or with the AMR3 exclusion. Without that contract the age
                // limit is 12, in the next branch.
                type = isPrivateHealthInsuranceOrSelfPayor || productThin.HasAmr3Exclusion ? PrescriptionType.Private : PrescriptionType.Insured;
                validTypes = new[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic };
            }
            else if (product.DispensingType == GalsavanDispensingType.Yes && Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup != null && Singletons.ViewModels.MainWindow.PatientModel.Patient?.Birthday?.AsDate() is DateTime birthDate && birthDate.CalculateAgeFromBirthday() < 12)
            {
                type = isPrivateHealthInsuranceOrSelfPayor || productThin.HasAmr3Exclusion ? PrescriptionType.Private : PrescriptionType.Insured;
                validTypes = new[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic };
            }
            else if (((product.DispensingType == GalsavanDispensingType.Prescription) && !product.IsLifestyle) || product.IsMedicineProductException || productThin.HasAmr1)
            {
                // Prescription-only products other than lifestyle ones, medicine product
                // exceptions and AMR1 products use the same choice between Private and Insured.
                type = isPrivateHealthInsuranceOrSelfPayor || productThin.HasAmr3Exclusion ? PrescriptionType.Private : PrescriptionType.Insured;
                validTypes = new[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic };
            }
            else if (product.IsDiGA)
            {
                type = PrescriptionType.DiGA;
                validTypes = new[] { PrescriptionType.DiGA };
            }
            else
            {
                // Anything else defaults to Private but may be moved to any of the four ordinary
                // forms.
                type = PrescriptionType.Private;
                validTypes = new[] { PrescriptionType.Insured, PrescriptionType.Private, PrescriptionType.Green, PrescriptionType.InsuredElectronic };
            }
            // Products that may be dispensed, and private or green defaults, always allow the
            // electronic form before the exclusions below remove it.
            if (product.DispensingType == GalsavanDispensingType.Yes || type == PrescriptionType.Private || type == PrescriptionType.Green)
            {
                // The electronic form is appended after the branch's own valid types.
                if (!validTypes.Contains(PrescriptionType.InsuredElectronic))
                {
                    validTypes = validTypes.Concat(PrescriptionType.InsuredElectronic).ToArray();
                }
            }
            // Social welfare patients lose the electronic form even when it was among the branch's
            // own valid types.
            if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.InsuranceProvider == PatientInsuranceProvider.SocialWelfare)
            {
                validTypes = validTypes.Where(el => el != PrescriptionType.InsuredElectronic).ToArray();
            }
            // Products with TransfusionLaw 1 also lose the electronic form.
            if (product.TransfusionLaw == 1)
            {
                validTypes = validTypes.Where(el => el != PrescriptionType.InsuredElectronic).ToArray();
            }
            // Products with IsMedicineProduct true lose it as well.
            if (product?.IsMedicineProduct == true)
            {
                validTypes = validTypes.Where(el => el != PrescriptionType.InsuredElectronic).ToArray();
            }
            // This switches to electronic by default only when all the exclusions above allow it.
            // The switch happens only from Insured, and only for products explicitly marked as
            // non-medicine (false, not null).
            if (Config.App.UseElectronicPrescriptionByDefault && type == PrescriptionType.Insured && product?.IsMedicineProduct == false)
            {
                // These two checks repeat the exclusions above, so the type becomes electronic
                // only when the electronic form is still in validTypes.
                if (Singletons.ViewModels.MainWindow.PatientModel.Patient?.InsuranceProvider != PatientInsuranceProvider.SocialWelfare)
                {
                    if (product?.TransfusionLaw != 1)
                    {
                        type = PrescriptionType.InsuredElectronic;
                    }
                }
            }
        }

        /// <summary>
        /// Both InsuredAuxiliary and Private are always valid; only the default depends on the
        /// insurance provider.
        /// </summary>
        public static void GetPrescriptionType(out PrescriptionType type, out PrescriptionType[] validTypes)
        {
            // Auxiliary prescriptions become private for private or self-paying patients, and
            // insured otherwise.
            type = Singletons.ViewModels.MainWindow.PrescriptionModel.Patient?.InsuranceProvider.EqualsAny(PatientInsuranceProvider.PrivateHealthInsurance, PatientInsuranceProvider.SelfPayor) == true ? PrescriptionType.Private : PrescriptionType.InsuredAuxiliary;
            validTypes = new[] { PrescriptionType.InsuredAuxiliary, PrescriptionType.Private };
        }

        /// <summary>
        /// DiGA items get the DiGA form alone, without looking at the patient or the product.
        /// </summary>
        public static void GetPrescriptionTypeDiga(out PrescriptionType type, out PrescriptionType[] validTypes)
        {
            type = PrescriptionType.DiGA;
            validTypes = new[] { PrescriptionType.DiGA };
        }

        /// <summary>
        /// Branches by what the item carries, in priority order: PZN, then HMV product, then free
        /// text, then a placeholder. A null item falls through to the placeholder.
        /// </summary>
        public static string GetPrescriptionString(PrescriptionItem item, PrescriptionType type)
        {
            if (item?.Pzn != null)
            {
                if (item.Type == PrescriptionItemType.DiGA)
                {
                    return ("Gesundheitsanwendung\r\n----\r\nPZN " + item.Pzn + "\r\n----\r\n" + item.Name).Trim();
                }
                else
                {
                    // The amount prefix appears only when above 1, e.g. "2x Name PZN123 …".
                    return ((item.Amount > 1 ? item.Amount.ToString() + "x " : null) + item.Name + " PZN" + item.Pzn + " " + item.Dosage.ToPrescriptionString(item.Document?.Type == PrescriptionType.Narcotic)).Trim();
                }
            }
            else if (item?.HmvProduct != null)
            {
                // Example: an HMV amount of 2 starts the line with 2x and the code. The
                // justification part appears only when it is not empty.
                return (item.HmvProduct.Amount.ToString() + "x " + item.HmvProduct.Code + " Zeitraum: " + item.HmvProduct.Period + " " + item.HmvProduct.Name + " Diagnose: " + item.HmvProduct.Condition + (item.HmvProduct.Justification.IsNullOrEmpty() ? null : " Begründung: " + item.HmvProduct.Justification)).Trim();
            }
            else if (item?.IsFreeText == true || item?.HasFreeText == true)
            {
                // Green forms omit the amount prefix for free text; all other types start with the
                // free-text amount.
                if (type != PrescriptionType.Green)
                {
                    return (item.FreeTextAmount + "x " + item.FreeTextLine1 + " " + item.FreeTextLine2).Trim();
                }
                else
                {
                    return (item.FreeTextLine1 + " " + item.FreeTextLine2).Trim();
                }
            }
            // A placeholder line of 15 asterisks marks an item with no printable content.
            return "*  ".Repeat(15).Trim();
        }

        /// <summary>
        /// Returns null for a null item. Otherwise it returns the item text lines, followed by the
        /// note lines when the dosage note is selected.
        /// </summary>
        public static string[] GetPrescriptionStringLines(PrescriptionItem item, PrescriptionType type)
        {
            if (item != null)
            {
                // DiGA text keeps its own line breaks. Other text is wrapped at
                // PackageLinePrintLength (38) characters.
                List<string> lines = new List<string>(item.Type == PrescriptionItemType.DiGA ? GetPrescriptionString(item, type).SplitToLines() : Wording.WrapText(GetPrescriptionString(item, type), PackageLinePrintLength, false).SplitToLines());
                if (item.Dosage.IsNoteSelected)
                {
                    string[] noteLines = Wording.WrapText(item.Dosage.Note, PackageLinePrintLength, false).SplitToLines();
                    lines.AddRange(noteLines);
                }
                return lines.ToArray();
            }
            return null;
        }

        #region FHIR Hilfsfunktionen

        /// <summary>
        /// FHIR Hilfsfunktionen für das Verbindung an Fhir-Server.
        /// </summary>
        private static class FhirHelper
        {
            /// <summary>
            /// Insured, DiGA, InsuredAuxiliary and InsuredElectronic all map to the insured request
            /// type. Any value without a case throws InvalidEnumArgumentException.
            /// </summary>
            public static GalsavanMedicationRequestType GetMedicationRequestType(PrescriptionType type)
            {
                switch (type)
                {
                    case PrescriptionType.Insured:
                    case PrescriptionType.DiGA:
                    case PrescriptionType.InsuredAuxiliary:
                        return GalsavanMedicationRequestType.Insured;
                    case PrescriptionType.Private:
                        return GalsavanMedicationRequestType.Private;
                    case PrescriptionType.Green:
                        return GalsavanMedicationRequestType.Green;
                    case PrescriptionType.Narcotic:
                        return GalsavanMedicationRequestType.BtmPrescription;
                    case PrescriptionType.Thalidomide:
                        return GalsavanMedicationRequestType.AmvvPrescription;
                    case PrescriptionType.InsuredElectronic:
                        return GalsavanMedicationRequestType.Insured;
                    default:
                        throw new InvalidEnumArgumentException();
                }
            }

            /// <summary>
            /// One case per PatientAsv value; a value without a case throws
            /// InvalidEnumArgumentException.
            /// </summary>
            public static GalsavanFlagState GetPatientAsv(PatientAsv asv)
            {
                switch (asv)
                {
                    case PatientAsv.None:
                        return GalsavanFlagState.ConcernsPatientNo;

                    case PatientAsv.Asv:
                        return GalsavanFlagState.ConcernsPatientAsv;

                    case PatientAsv.DischargeManagement:
                        return GalsavanFlagState.ConcernsPatientDischargeManagement;

                    case PatientAsv.Tss:
                        return GalsavanFlagState.ConcernsPatientTss;

                    case PatientAsv.SubstitutePrescription:
                        return GalsavanFlagState.ConcernsPatientNoSubstitutePrescription;

                    case PatientAsv.AsvSubstitutePrescription:
                        return GalsavanFlagState.ConcernsPatientAsvSubstitutePrescription;

                    case PatientAsv.DischargeManagementSubstitutePrescription:
                        return GalsavanFlagState.ConcernsPatientDischargeManagementSubstitutePrescription;

                    case PatientAsv.TssSubstitutePrescription:
                        return GalsavanFlagState.ConcernsPatientTssSubstitutePrescription;

                    default:
                        throw new InvalidEnumArgumentException();
                }
            }

            /// <summary>
            /// A missing norm size maps to NotSpecified; a value outside N0 to N4 throws.
            /// </summary>
            public static GalsavanMedicationNormSize GetNormSize(GalsavanPackageNormSize? normSize)
            {
                if (normSize.HasValue)
                {
                    switch (normSize.Value)
                    {
                        case GalsavanPackageNormSize.N0:
                            return GalsavanMedicationNormSize.N0;

                        case GalsavanPackageNormSize.N1:
                            return GalsavanMedicationNormSize.N1;

                        case GalsavanPackageNormSize.N2:
                            return GalsavanMedicationNormSize.N2;
                        case GalsavanPackageNormSize.N3:
                            return GalsavanMedicationNormSize.N3;
                        case GalsavanPackageNormSize.N4:
                            return GalsavanMedicationNormSize.N4;
                        default:
                            throw new InvalidEnumArgumentException();
                    }
                }
                return GalsavanMedicationNormSize.NotSpecified;
            }

            /// <summary>
            /// MedPlan mode returns null because CreateR4MedicationRequest formats that mode with
            /// ToMedPlanString itself. The STU3 statement sends null free text for it.
            /// </summary>
            public static string GetDosageFreeText(GalsavanData.Data.Dosage dosage, PrescriptionType prescriptionType)
            {
                switch (dosage.Mode)
                {
                    case GalsavanData.Data.DosageMode.NotSelected:
                        return String.Empty;
                    case GalsavanData.Data.DosageMode.NoDosage:
                        return "Keine Dosierangabe";
                    case GalsavanData.Data.DosageMode.Prescription:
                        // Narcotic forms get a different fixed phrase than other forms.
                        return prescriptionType == PrescriptionType.Narcotic ? "gemäß schriftlicher Anweisung" : "Dj";
                    case GalsavanData.Data.DosageMode.FreeText:
                        return dosage.Text;
                    case GalsavanData.Data.DosageMode.MedPlan:
                        return null;
                    default:
                        throw new InvalidEnumArgumentException();
                }
            }

            /// <summary>
            /// Builds the outgoing R4 reference from the incoming R4 bundle's patient, issuing
            /// practitioner and organization identifiers; any that are missing are passed as null.
            /// </summary>
            public static R4.GalsavanDocumentReference CreateR4DocumentReference(R4.GalsavanBundlePvsGalsavan fhirData, R4.GalsavanBundleGalsavanPvs bundle, GalsavanDocumentReferenceContentType type, R4.GalsavanDocumentReferenceDocumentType documentType, byte[] data, int size, PrescriptionDocument document = null)
            {
                // The date is rounded through the "u" format string, which drops the fractional
                // seconds.
                var documentReference = new R4.GalsavanDocumentReference(fhirData.GalsavanPatient?.Identifier, fhirData.GalsavanPractitionerIssuing?.Identifier, fhirData.GalsavanOrganization?.Identifier)
                {
                    Identifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                    VersionSpecificIdentifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                    VersionIndependentIdentifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                    DocumentType = documentType,
                    Date = DateTimeOffset.Parse(DateTime.Now.ToString("u"))
                };

                // One coding per reference, built from the document type's two descriptions.
                documentReference.Codings.Add(new GalsavanCoding()
                {
                    System = R4.GalsavanDocumentReference.SystemUrlTypeDocument,
                    Code = documentType.GetDescription2(),
                    Display = documentType.GetDescription()
                });
                // An electronic prescription's resource bundle carries the signed bundle instead
                // of the PDF. The data and size arguments are then ignored.
                if (document?.Type == PrescriptionType.InsuredElectronic && documentType == R4.GalsavanDocumentReferenceDocumentType.PatientResourceBundle)
                {
                    documentReference.ERecipeAccess = new GalsavanDocumentReferenceERecipeAccess()
                    {
                        Code = document.ElectronicAccessCode,
                        TaskId = document.ElectronicTaskId
                    };
                    documentReference.Content = new GalsavanDocumentReferenceContentItem()
                    {
                        Type = GalsavanDocumentReferenceContentType.ElectronicSignature,
                        Data = document.ElectronicBundle,
                        Size = document.ElectronicBundle.Length,
                        Title = "Signiertes E-Rezept (PKCS#7)",
                        Creation = DateTime.Now
                    };
                }
                else
                {
                    // The title depends only on the document type: the patient printout gets its
                    // own title, and every other type gets the same default.
                    documentReference.Content = new GalsavanDocumentReferenceContentItem()
                    {
                        Type = type,
                        Data = data,
                        Size = size,
                        Title = documentType == R4.GalsavanDocumentReferenceDocumentType.PatientNoteERecipe ? "Patientenausdruck_eRezept" : "GkvRuhenderLeistungsanspruch",
                        Creation = DateTime.Now
                    };
                }

                // The reference is added to the bundle and also returned, so the caller can link
                // medication requests to it.
                bundle.DocumentReferences.Add(documentReference);

                return documentReference;
            }

            /// <summary>
            /// Overload for an incoming STU3 bundle with an outgoing R4 one. For an electronic form
            /// it replaces the content with the signed bundle whatever the document type, whereas
            /// the R4-input overload does so only for the resource bundle type.
            /// </summary>
            public static R4.GalsavanDocumentReference CreateR4DocumentReference(Stu3.GalsavanBundlePvsGalsavan fhirData, R4.GalsavanBundleGalsavanPvs bundle, GalsavanDocumentReferenceContentType type, R4.GalsavanDocumentReferenceDocumentType documentType, byte[] data, int size, PrescriptionDocument document = null)
            {
                var documentReference = new R4.GalsavanDocumentReference()
                {
                    ExternalIdentifier = ZalvoVel.Create.Guid(),
                    VersionSpecificIdentifier = ZalvoVel.Create.Guid(),
                    VersionIndependentIdentifier = ZalvoVel.Create.Guid(),
                    DocumentType = documentType,
                    PatientIdentifierReference = fhirData.GalsavanPatient?.Identifier,
                    CreatingDeviceIdentifierReference = "MMI_D4D",
                    PractitionerIdentifierReference = fhirData.GalsavanPractitionerIssuing?.Identifier,
                    OrganizationIdentifierReference = fhirData.GalsavanOrganization?.Identifier,
                    Content = new GalsavanDocumentReferenceContentItem()
                    {
                        Type = type,
                        Data = data,
                        Size = size
                    }
                };

                if (document?.Type == PrescriptionType.InsuredElectronic)
                {
                    documentReference.ERecipeAccess = new GalsavanDocumentReferenceERecipeAccess()
                    {
                        Code = document.ElectronicAccessCode,
                        TaskId = document.ElectronicTaskId
                    };
                    documentReference.Content = new GalsavanDocumentReferenceContentItem()
                    {
                        Type = GalsavanDocumentReferenceContentType.ElectronicSignature,
                        Data = document.ElectronicBundle,
                        Size = document.ElectronicBundle.Length,
                        Title = "Signiertes E-Rezept (PKCS#7)",
                        Creation = DateTime.Now
                    };
                }
                bundle.DocumentReferences.Add(documentReference);

                return documentReference;
            }

            /// <summary>
            /// Unlike in R4, Content is a list here. The PDF entry is always added, and an
            /// electronic form adds the signed bundle as a second entry. The practitioner taken is
            /// the responsible one, not the issuing one.
            /// </summary>
            public static Stu3.GalsavanDocumentReference CreateStu3DocumentReference(Stu3.GalsavanBundlePvsGalsavan fhirData, Stu3.GalsavanBundleGalsavanPvs bundle, GalsavanDocumentReferenceContentType type, Stu3.GalsavanDocumentReferenceDocumentType documentType, byte[] data, int size, PrescriptionDocument document = null)
            {
                var documentReference = new Stu3.GalsavanDocumentReference()
                {
                    ExternalIdentifier = ZalvoVel.Create.Guid(),
                    VersionSpecificIdentifier = ZalvoVel.Create.Guid(),
                    VersionIndependentIdentifier = ZalvoVel.Create.Guid(),
                    DocumentType = documentType,
                    PatientIdentifier = fhirData.GalsavanPatient?.Identifier,
                    CreatedDate = DateTime.Now,
                    IndexedDate = DateTime.Now,
                    CreatingDeviceIdentifier = "MMI_D4D",
                    PractitionerIdentifier = fhirData.GalsavanPractitionerResponsible?.Identifier,
                    OrganizationIdentifier = fhirData.GalsavanOrganization?.Identifier,
                };
                documentReference.Content.Add(new GalsavanDocumentReferenceContentItem()
                {
                    Type = type,
                    Data = data,
                    Size = size,
                    Title = "GkvRuhenderLeistungsanspruch",
                    Creation = DateTime.Now
                });
                if (document?.Type == PrescriptionType.InsuredElectronic)
                {
                    documentReference.ERecipeAccesses.Add(new GalsavanDocumentReferenceERecipeAccess()
                    {
                        Code = document.ElectronicAccessCode,
                        TaskId = document.ElectronicTaskId
                    });
                    documentReference.Content.Add(new GalsavanDocumentReferenceContentItem()
                    {
                        Type = GalsavanDocumentReferenceContentType.ElectronicSignature,
                        Data = document.ElectronicBundle,
                        Size = document.ElectronicBundle.Length,
                        Title = "Signiertes E-Rezept (PKCS#7)",
                        Creation = DateTime.Now
                    });
                }
                bundle.DocumentReferences.Add(documentReference);

                return documentReference;
            }

            /// <summary>
            /// The description holds the product text alone, or no line when that text is blank.
            /// The form may be null, which the green and three-block paths pass.
            /// </summary>
            public static R4.GalsavanMedicationFreeText CreateR4MedicationFreeText(string product, string form, R4.GalsavanBundleGalsavanPvs r4Bundle)
            {
                R4.GalsavanMedicationFreeText medicationFreeText = new R4.GalsavanMedicationFreeText
                {
                    Identifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                    MedicationCategoryCode = R4.GalsavanMedicationCategoryCode.RegularMedication,
                    IsMedicationVaccine = false,
                    Description = new string[]
                        {
                            product,
                        }.Where(line =>
                        {
                            return !line.IsNullOrWhiteSpace();
                        }
                        ).AsMultilineString(),
                    Form = form
                };
                r4Bundle.MedicationFreeTexts.Add(medicationFreeText);
                return medicationFreeText;
            }

            /// <summary>
            /// Builds one STU3 medication from all six free-text lines, dropping blank ones; odd
            /// lines with text get their amount prefix.
            /// </summary>
            public static string CreateStu3MedicationFreeText(PrescriptionDocument document, Stu3.GalsavanBundleGalsavanPvs stu3Bundle)
            {
                Stu3.GalsavanMedication medication = new Stu3.GalsavanMedication
                {
                    ExternalIdentifier = ZalvoVel.Create.Guid(),
                    RegulationDescription = new string[]
                        {
                            document.FreeText1.IsNullOrEmpty() ? document.FreeText1 : document.FreeText1Amount+ "x" + document.FreeText1,
                            document.FreeText2,
                            document.FreeText3.IsNullOrEmpty() ? document.FreeText3 : document.FreeText3Amount+ "x" + document.FreeText3,
                            document.FreeText4,
                            document.FreeText5.IsNullOrEmpty() ? document.FreeText5 : document.FreeText5Amount+ "x" + document.FreeText5,
                            document.FreeText6
                        }.Where(line =>
                        {
                            return !line.IsNullOrWhiteSpace();
                        }
                        ).AsMultilineString()
                };

                stu3Bundle.Medications.Add(medication);

                return medication.ExternalIdentifier;
            }

            /// <summary>
            /// A known product yields a PZN medication with package data and active ingredients; an
            /// unknown one yields an HMV free-text medication. Either way the new entry is added to
            /// the bundle and its identifier is returned.
            /// </summary>
            public static string CreateR4MedicationPZN(PrescriptionItem item, GalsavanProduct product, R4.GalsavanBundleGalsavanPvs bundle)
            {
                R4.GalsavanMedicationPZN medicationPZN = null;

                #region GalsavanProduct ist bekannt

                if (product != null)
                {
                    medicationPZN = new R4.GalsavanMedicationPZN
                    {
                        Identifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                        IsMedicationVaccine = product.IsVaccine || (item.PvsSourceMedication?.IsMedicationVaccine ?? false),
                        MedicationCategoryCode = MedicationCategoryCode(item, product),
                        TradeName = item.Name,
                        Form = item.Package.PharmFormIfa,
                        PZN = item.Pzn,
                        Avp = item.Package.PricePharmacySale,
                        IsOverTheCounter = product.IsOtc,
                        Amount = new GalsavanRatio()
                        {
                            Numerator = new GalsavanQuantity()
                            {
                                System = GalsavanEntity.SystemUrlQuantity,
                                Value = item.Package.SizeAmount != null ? ((decimal)item.Package.SizeAmount).ToStringInvariant("G29") : null,
                                Unit = item.Package.SizeUnit
                            },
                            HasDenominator = true
                        },
                        Ingredients = new ObservableCollection<GalsavanIngredient>(
                            product?.Items.SelectMany(i =>
                            {
                                // Every active composition element of every product item becomes
                                // an ingredient. Values are formatted as decimals with G29, which
                                // drops trailing zeros, e.g. 20.00 becomes 20. The denominator is
                                // set only when both the base count and the base unit exist.
                                return i.CompositionElements.Where(c => c.Type == GalsavanMoleculeType.Active).Select(c => new GalsavanIngredient()
                                {
                                    ItemText = c.Name,
                                    ItemCode = i.AtcCodes.FirstOrDefault()?.Code,
                                    Strength = new GalsavanRatio
                                    {
                                        Numerator = new GalsavanQuantity()
                                        {
                                            Value = c.MassFrom != null ? ((decimal)c.MassFrom).ToStringInvariant("G29") : null,
                                            Unit = c.Unit,
                                            Code = c.Unit
                                        },
                                        Denominator = (i.BaseCount != null && !i.BaseMoleculeUnitCode.IsNullOrEmpty()) ? new GalsavanQuantity()
                                        {
                                            Value = i.BaseCount != null ? ((decimal)i.BaseCount).ToStringInvariant("G29") : null,
                                            Unit = i.BaseMoleculeUnitCode
                                        }: null,
                                        HasDenominator = true
                                    }
                                });
                            }
                            ) ?? new GalsavanIngredient[] { })
                        {
                        },
                        NormSize = GetNormSize(item.Package.NormSize)
                    };

                    bundle.MedicationPZNs.Add(medicationPZN);
                    return medicationPZN.Identifier;
                }
                else
                #endregion
                {
                    #region Freitext

                    // An unknown product is sent as an HMV free-text medication; the HMV fields
                    // may all be null.
                    R4.GalsavanMedicationFreeText medicationFreeText = new R4.GalsavanMedicationFreeText
                    {
                        Identifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                        IsMedicationVaccine = false,
                        MedicationCategoryCode = R4.GalsavanMedicationCategoryCode.HmvProduct,
                        HmvClassificationCode = item.HmvProduct?.HmvClassificationCode,
                        HmvProductCode = item.HmvProduct?.HmvProductCode,
                        HmvProductName = item.HmvProduct?.Name,
                        HmvCondition = item.HmvProduct?.Condition,
                        HmvPeriod = item.HmvProduct?.Period,
                        HmvJustification = item.HmvProduct?.Justification
                    };
                    bundle.MedicationFreeTexts.Add(medicationFreeText);
                    return medicationFreeText.Identifier;
                    #endregion
                }
            }

            /// <summary>
            /// STU3 counterpart of CreateR4MedicationPZN. A known product gives package, form and
            /// ingredient data; an unknown one gives HMV fields. The medication is added to the
            /// bundle in both cases.
            /// </summary>
            public static string CreateStu3MedicationPZN(PrescriptionItem item, GalsavanProduct product, Stu3.GalsavanBundleGalsavanPvs bundle)
            {
                Stu3.GalsavanMedication medication = null;

                if (product != null)
                {
                    // The dosage form text is the plan form name for the package's IFA form code
                    // when one is known, otherwise the code itself. BMPDosageForm is the
                    // case-insensitive enum parse of the same code, or None.
                    medication = new Stu3.GalsavanMedication
                    {
                        ExternalIdentifier = ZalvoVel.Create.Guid(),
                        TradeName = item.Name,
                        Pzn = item.Pzn,
                        Avp = item.Package.PricePharmacySale,
                        DosageFormText = DataLookup.MedPlanPharmForms.FirstOrDefault(c => c.Code == item.Package.PharmFormIfa)?.Name ?? item.Package.PharmFormIfa,
                        BMPDosageForm = Enum.TryParse(item.Package.PharmFormIfa, true, out Stu3.GalsavanMedicationDosageForm bmpDosageForm) ? bmpDosageForm : Stu3.GalsavanMedicationDosageForm.None,
                        PackageSizeValue = item.Package.SizeAmount,
                        PackageSizeUnit = item.Package.SizeUnit,
                        Manufacturer = item.Package.CompanyName,
                        IsOverTheCounter = product.IsOtc,
                        MedicationIngredients = new ObservableCollection<Stu3.GalsavanMedicationIngredient>(
                            product?.Items.Select(i =>
                            {
                                return new { Item = i, CompositionElement = i.CompositionElements.FirstOrDefault(c => c.Type == GalsavanMoleculeType.Active) };
                            }
                            ).Where(i =>
                            {
                                // Only the first active ingredient of each product item is used.
                                return i.CompositionElement != null; // Bei negativen Produkten kann es leere Wirkstoffe geben
                            }
                            ).Select(i =>
                            {
                                return new Stu3.GalsavanMedicationIngredient
                                {
                                    Name = i.CompositionElement.Name,
                                    AtcCode = i.Item.AtcCodes.FirstOrDefault()?.Code,
                                    PotencyValue = i.CompositionElement.MassFrom,
                                    PotencyUnit = i.CompositionElement.Unit,
                                    PotencyCode = i.CompositionElement.Unit,
                                    IsActive = true
                                };
                            }
                            ) ?? new Stu3.GalsavanMedicationIngredient[] { }
                        )
                        {
                        }
                    };
                    // The norm size goes into a list, unlike R4, where it is a single value.
                    medication.NormSizes.Add(GetNormSize(item.Package.NormSize));
                }
                else
                {
                    medication = new Stu3.GalsavanMedication
                    {
                        ExternalIdentifier = ZalvoVel.Create.Guid(),
                        HmvClassificationCode = item.HmvProduct?.HmvClassificationCode,
                        HmvProductCode = item.HmvProduct?.HmvProductCode,
                        HmvProductName = item.HmvProduct?.Name,
                        HmvCondition = item.HmvProduct?.Condition,
                        HmvPeriod = item.HmvProduct?.Period,
                        HmvJustification = item.HmvProduct?.Justification
                    };
                }

                bundle.Medications.Add(medication);
                return medication.ExternalIdentifier;
            }

            /// <summary>
            /// Finds the module's prescription unit whose PZN matches the item, then copies module,
            /// DiGA, unit and manufacturer data.
            /// </summary>
            public static string CreateR4MedicationDiGA(PrescriptionItem item, GalsavanDigaModule module, R4.GalsavanBundleGalsavanPvs bundle)
            {
                var digaUnit = module.PrescriptionUnits.FirstOrDefault(unit => unit.Pzn == item.Pzn);
                // AdditionalCosts is the maximum price minus the price, or 0 when no maximum is
                // set. Example: price 200 and maximum 250 give 50; a maximum of 0 gives 0.
                R4.GalsavanMedicationDiga medicationDiGA = new R4.GalsavanMedicationDiga
                {
                    Identifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                    ModulName = module.Name,
                    PrescriptionUnit = digaUnit.Name,
                    Name = module.Diga.Name,
                    ManufacturerName = module.Diga.Manufacturer?.CompanyName,
                    ManufacturerContactPerson = module.Diga.Manufacturer?.ContactName,
                    ManufacturerContactDetails = module.Diga.Manufacturer.GetContactDetailsAsString(),
                    PZN = digaUnit.Pzn,
                    Price = (decimal)digaUnit.PriceValue,
                    AdditionalCosts = digaUnit.MaximumPriceValue == 0 ? 0 : ((decimal)digaUnit.MaximumPriceValue - (decimal)digaUnit.PriceValue),
                    MaximumAmountReimbursementRate = (decimal)digaUnit.MaximumPriceValue,
                    UseDuration = digaUnit.DurationOfApplication,
                    ExclusionCriteria = digaUnit.ContraindicationExlusionCriteria,
                    Status = ConvertDiGAStatusCodeToEnum(module.Diga.Status),
                    OptionalDevicesNecessity = ConvertDiGAOptionalDevicesNecessityToEnum(module.AdditionalHardware),
                    RequiredOptionalDevices = module.AdditionalHardwareDescription
                };
                // Indications and contraindications are copied as code and display pairs.
                medicationDiGA.Indications.AddRange(digaUnit.Indications.Select(indication => new ValbeRia.Fhir.Entities.Helper.GalsavanIcd10()
                {
                    Code = indication.Code,
                    Text = indication.Display
                }));
                medicationDiGA.Contraindications.AddRange(digaUnit.Contraindications.Select(indication => new ValbeRia.Fhir.Entities.Helper.GalsavanIcd10()
                {
                    Code = indication.Code,
                    Text = indication.Display
                }));
                medicationDiGA.InappropriateGenderGroups.AddRange(digaUnit.InappropriateGenderGroups);
                medicationDiGA.AgeGroups.AddRange(digaUnit.AgeGroups);
                medicationDiGA.AvailableLanguageVersions.AddRange(module.Languages);
                bundle.MedicationDigas.Add(medicationDiGA);

                return medicationDiGA.Identifier;
            }

            /// <summary>
            /// Builds one R4 request that refers to the medication identifier. It fills dosage,
            /// note and amount from the item for structured forms, or from the free-text arguments
            /// otherwise, links the request to the given document references and adds it to the
            /// bundle.
            /// </summary>
            public static void CreateR4MedicationRequest(PrescriptionDocument document, PrescriptionItem item, R4.GalsavanBundlePvsGalsavan bundlePvs, R4.GalsavanBundleGalsavanPvs bundleGalsavan, string medicationIdentifier, DateTime? patientDate, R4.GalsavanDocumentReference documentReference, R4.GalsavanDocumentReference documentReferencePatientenausdruckERezept = null, string medicationFreeTextDescription = null, string medicationFreeTextDosage = null, string medicationFreeTextAmount = null, DosageMode medicationFreeDosageMode = DosageMode.NotSelected)
            {
                // The thalidomide confirmations are set only on thalidomide forms and left null on
                // all others.
                var medicationRequest = new R4.GalsavanMedicationRequest(bundlePvs.GalsavanPatient?.Identifier, bundlePvs.GalsavanPractitionerRole?.Identifier, bundlePvs.GalsavanCoverage?.Identifier, medicationIdentifier)
                {
                    Identifier = ZalvoVel.Create.Guid(GuidFormat.AmpersandedRegistry),
                    IsEmergencyServicesFee = document.Emergency,
                    IsBVG = document.Bvg,
                    Accident = document.Accident,
                    WorkAccident = document.WorkAccident,
                    OccupationalIllness = document.OccupationalIllness,
                    AccidentDate = document.AccidentDate?.ToDateTime("dd.MM.yy"),
                    AccidentPlace = document.AccidentPlace,
                    IsSafetyRegulations = document.Type == PrescriptionType.Thalidomide ? document.ThalidomideConfirmed1 : default(bool?),
                    IsInformationsmaterial = document.Type == PrescriptionType.Thalidomide ? document.ThalidomideConfirmed2 : default(bool?),
                    IsInLabel = document.Type == PrescriptionType.Thalidomide ? document.ThalidomideInLabel : default(bool?),
                    IsOffLabel = document.Type == PrescriptionType.Thalidomide ? document.ThalidomideOffLabel : default(bool?),
                    Type = GetMedicationRequestType(document.Type),
                    FlagState = GetPatientAsv(Singletons.ViewModels.MainWindow.PatientModel.Patient.Asv),
                    FreeOfCharge = document.FreeOfCharge,
                    Hmv = document.Auxiliary,
                    Vaccine = document.Vaccine,
                    ConsultationHoursRequired = document.Consultation,
                    DutyToGiveReasons = document.Justification,
                    AuthoredOn = patientDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), // ISO 8601
                    RecipeGrouping = document.Identifier, // verhindert, dass Rezepte als Wechselrezepte zusammengefasst werden
                    SubstitutionAllowed = true, // true = Anweisung zur Substitution; false = ärztliche Substitutionsausschluss
                    ArtificialInsemination = document.IsArtificialInsemination
                };
                // Only one accident coding is added, with priority Accident, then WorkAccident,
                // then OccupationalIllness. For example, Accident and WorkAccident both set give
                // code 1.
                if (medicationRequest.Accident == true || medicationRequest.WorkAccident == true || medicationRequest.OccupationalIllness == true)
                {
                    medicationRequest.Codings.Add(new GalsavanCoding()
                    {
                        ExtensionUrl = R4.Base.GalsavanEntity.ExtensionUrlAccidentFlag,
                        Code = medicationRequest.Accident == true ? "1" : (medicationRequest.WorkAccident == true ? "2" : (medicationRequest.OccupationalIllness == true ? "4" : (string)null)),
                        Display = medicationRequest.Accident == true ? "Unfall" : (medicationRequest.WorkAccident == true ? "Arbeitsunfall (Berufsgenossenschaft/Unfallkasse)" : (medicationRequest.OccupationalIllness == true ? "Berufskrankheit (Berufsgenossenschaft/Unfallkasse)" : (string)null))
                    });
                }

                // Structured forms need a non-null item; free-text forms pass null and use the
                // named arguments instead.
                if (!document.IsFreeText)
                {
                    // NoDosage sets the flag to false and leaves the instructions unset.
                    if (item.Dosage.Mode == DosageMode.NoDosage)
                    {
                        medicationRequest.DosageFlag = false;
                    }
                    else
                    {
                        // MedPlan mode sends the plan-style string. All other modes go through
                        // GetDosageFreeText, so NotSelected gives an empty string and a null flag.
                        medicationRequest.DosageInstructions = item.Dosage.Mode == DosageMode.MedPlan ? item.Dosage.ToMedPlanString() : FhirHelper.GetDosageFreeText(item.Dosage, document.Type);
                        // An empty instruction leaves the flag null rather than false. A null
                        // instruction from MedPlan mode would throw at .Length.
                        medicationRequest.DosageFlag = medicationRequest.DosageInstructions.Length > 0 ? true : (bool?)null;
                    }

                    if (item.Dosage.IsNoteSelected)
                    {
                        medicationRequest.Note = item.Dosage.Note;
                    }
                    else
                    {
                        medicationRequest.Note = null;
                    }
                    // A non-empty electronic note overrides the dosage note.
                    if (document.Type == PrescriptionType.InsuredElectronic && !document.ElectronicNote.IsNullOrEmpty())
                    {
                        medicationRequest.Note = document.ElectronicNote;
                    }

                    // The dispensed amount is the item amount as text.
                    medicationRequest.DispenseRequest = new GalsavanQuantity() { Value = item.Amount.ToString(), Code = R4.GalsavanMedicationRequest.CodeDispenseRequest, System = GalsavanEntity.SystemUrlQuantity };
                    // An aut-idem mark forbids substitution; without it, substitution stays
                    // allowed as in the initializer.
                    medicationRequest.SubstitutionAllowed = !item.AutIdem; // Hinweis = aut-idem-Kreuz 
                }
                else
                {
                    // A free-text request with an empty description gets neither an amount nor a
                    // dosage.
                    if (!medicationFreeTextDescription.IsNullOrEmpty())
                    {
                        if (medicationFreeTextAmount.IsNullOrEmpty())
                        {
                            string amount = "1";
                            // Without an explicit amount, a leading number before "x" in the
                            // description is used, e.g. "3x Salbe" gives 3. Otherwise the amount
                            // is 1.
                            if (int.TryParse(medicationFreeTextDescription.SubstringUntil("x", onlyOccurence: true, includeSearchString: false), out int parsedAmount))
                            {
                                amount = parsedAmount.ToString();
                            }
                            medicationRequest.DispenseRequest = new GalsavanQuantity() { Value = amount, Code = R4.GalsavanMedicationRequest.CodeDispenseRequest, System = GalsavanEntity.SystemUrlQuantity }; // Anzahl der Medikamente in den Freitextfeldern
                        }
                        else
                        {
                            medicationRequest.DispenseRequest = new GalsavanQuantity() { Value = medicationFreeTextAmount, Code = R4.GalsavanMedicationRequest.CodeDispenseRequest, System = GalsavanEntity.SystemUrlQuantity }; // Anzahl der Medikamente in den Freitextfeldern
                        }

                        // A blank dosage text leaves the dosage instructions and the flag unset.
                        // NoDosage mode sends an empty text with the flag false.
                        if (!medicationFreeTextDosage.IsNullOrWhiteSpace())
                        {
                            // The » and « markers are removed from the dosage text.
                            medicationRequest.DosageInstructions = medicationFreeDosageMode == DosageMode.NoDosage ? "" : medicationFreeTextDosage.Replace("»", "").Replace("«", "");
                            medicationRequest.DosageFlag = medicationFreeDosageMode != DosageMode.NoDosage;
                        }
                    }
                }

                // The same request identifier may be added to both references, as happens for
                // electronic forms with a cover sheet and a patient printout.
                if (documentReference != null)
                {
                    documentReference.MedicationRequestIdentifiers.Add(medicationRequest.Identifier);
                }

                if (documentReferencePatientenausdruckERezept != null)
                {
                    documentReferencePatientenausdruckERezept.MedicationRequestIdentifiers.Add(medicationRequest.Identifier);
                }

                // Only series of more than one prescription get the numbering, e.g. 2/3, and the
                // validity period.
                if (document.RecurringTotal > 1)
                {
                    medicationRequest.Kennzeichen = true; // true = Wechselrezeptfolge; false = Impfung
                    // Example: the second of three forms gets the numbering 2/3.
                    medicationRequest.Nummerierung = new GalsavanRatio()
                    {
                        Numerator = new GalsavanQuantity() { Value = document.RecurringIndex.ToString() },
                        Denominator = new GalsavanQuantity() { Value = document.RecurringTotal.ToString() }
                    };
                    medicationRequest.ZeitraumStart = document.RecurringDateFrom;
                    medicationRequest.ZeitraumEnd = document.RecurringDateTo;
                    medicationRequest.Id = document.RecurringId.ToString();
                }

                // Added last, after all links and fields are set.
                bundleGalsavan.MedicationRequests.Add(medicationRequest);
            }

            /// <summary>
            /// Builds one STU3 request. For free-text forms the item is null, and every read of the
            /// item is guarded by IsFreeText. Those requests allow substitution and carry no amount
            /// or unit.
            /// </summary>
            public static void CreateStu3MedicationRequest(PrescriptionDocument document, PrescriptionItem item, Stu3.GalsavanBundlePvsGalsavan bundlePvs, Stu3.GalsavanBundleGalsavanPvs bundleGalsavan, string medicationExternalIdentifier, DateTime? patientDate, bool medPlanContainsPzn)
            {
                bundleGalsavan.MedicationRequests.Add(new Stu3.GalsavanMedicationRequest
                {
                    ExternalIdentifier = ZalvoVel.Create.Guid(),
                    MedicationExternalIdentifier = medicationExternalIdentifier,
                    Issuedate = patientDate,
                    RecipeGrouping = document.Identifier, // verhindert, dass Rezepte als Wechselrezepte zusammengefasst werden
                    Type = FhirHelper.GetMedicationRequestType(document.Type),
                    FlagState = FhirHelper.GetPatientAsv(Singletons.ViewModels.MainWindow.PatientModel.Patient.Asv),
                    PatientIdentifier = bundlePvs.GalsavanPatient?.Identifier,
                    ChargeFree = document.FreeOfCharge,
                    Accident = document.Accident,
                    WorkAccident = document.WorkAccident,
                    BVG = document.Bvg,
                    Hmv = document.Auxiliary,
                    Vaccine = document.Vaccine,
                    ConsultationHoursRequired = document.Consultation,
                    Noctu = document.Emergency,
                    DutyToGiveReasons = document.Justification,
                    WorkAccidentDate = document.WorkAccident ? document.AccidentDate?.ToDateTime("dd.MM.yy") : null,
                    WorkAccidentPlace = document.WorkAccident ? document.AccidentPlace : null,
                    // Elemente DispenseRequest und SubstitionAllowed
                    SubstitutionAllowed = document.IsFreeText || !item.AutIdem, // true=wahr, false=falsch //Hinweis=aut-idem-Kreuz
                    MPFlag = !document.IsFreeText && medPlanContainsPzn,
                    DispenseRequestQuantityValue = document.IsFreeText ? (decimal?)null : (decimal)item.Amount,
                    DispenseRequestQuantityUnit = !document.IsFreeText ? "Stück" : null,
                    PractiotionerIdentifier = bundlePvs.GalsavanPractitionerResponsible?.Identifier,
                    OrganizationIdentifier = bundlePvs.GalsavanOrganization?.Identifier,
                    AsvNumber = bundlePvs.GalsavanPractitionerRole?.AsvNumber
                });
            }


            /// <summary>
            /// Builds one STU3 statement. The values and codes per time of day are filled only in
            /// MedPlan mode, from the number, or else the fraction, of each of the four dosage
            /// slots.
            /// </summary>
            public static void CreateStu3MedicationStatement(PrescriptionDocument document, PrescriptionItem item, Stu3.GalsavanBundlePvsGalsavan bundlePvs, Stu3.GalsavanBundleGalsavanPvs bundleGalsavan, string medicationExternalIdentifier, bool medPlanContainsPzn)
            {
                bundleGalsavan.MedicationStatements.Add(new Stu3.GalsavanMedicationStatement
                {
                    ExternalIdentifier = ZalvoVel.Create.Guid(),
                    MedicationExternalIdentifier = medicationExternalIdentifier,
                    PatientIdentifier = bundlePvs.GalsavanPatient?.Identifier,
                    DoseFreetext = GetDosageFreeText(item.Dosage, document.Type),
                    DoseMorgensValue = item.Dosage.Mode == DosageMode.MedPlan ? item.Dosage.Dosage1.Number ?? item.Dosage.Dosage1.GetFractionAsNumber() : null,
                    DoseMorgensCode = (item.Dosage.Mode == DosageMode.MedPlan && item.Dosage.Dosage1.HasValue) ? Stu3.GalsavanMedicationStatementDosisUnit.Code1 : Stu3.GalsavanMedicationStatementDosisUnit.None,
                    DoseNoonValue = item.Dosage.Mode == DosageMode.MedPlan ? item.Dosage.Dosage2.Number ?? item.Dosage.Dosage2.GetFractionAsNumber() : null,
                    DoseNoonCode = (item.Dosage.Mode == DosageMode.MedPlan && item.Dosage.Dosage2.HasValue) ? Stu3.GalsavanMedicationStatementDosisUnit.Code1 : Stu3.GalsavanMedicationStatementDosisUnit.None,
                    DoseEveningsValue = item.Dosage.Mode == DosageMode.MedPlan ? item.Dosage.Dosage3.Number ?? item.Dosage.Dosage3.GetFractionAsNumber() : null,
                    DoseEveningsCode = (item.Dosage.Mode == DosageMode.MedPlan && item.Dosage.Dosage3.HasValue) ? Stu3.GalsavanMedicationStatementDosisUnit.Code1 : Stu3.GalsavanMedicationStatementDosisUnit.None,
                    DoseNightValue = item.Dosage.Mode == DosageMode.MedPlan ? item.Dosage.Dosage4.Number ?? item.Dosage.Dosage4.GetFractionAsNumber() : null,
                    DoseNightCode = (item.Dosage.Mode == DosageMode.MedPlan && item.Dosage.Dosage4.HasValue) ? Stu3.GalsavanMedicationStatementDosisUnit.Code1 : Stu3.GalsavanMedicationStatementDosisUnit.None,
                    MedicalPlanFlag = medPlanContainsPzn
                });
            }

            #region Helper

            /// <summary>
            /// Priority: the category from the source medication, then BTM, then thalidomide, then
            /// regular for any item with a PZN; null otherwise.
            /// </summary>
            private static R4.GalsavanMedicationCategoryCode? MedicationCategoryCode(PrescriptionItem item, GalsavanProduct product)
            {
                if (item.PvsSourceMedication?.MedicationCategoryCode != null)
                {
                    return item.PvsSourceMedication.MedicationCategoryCode.Value;
                }
                else if (product.DispensingType == GalsavanDispensingType.BTM)
                {
                    return R4.GalsavanMedicationCategoryCode.BtmPrescription;
                }
                else if (product.IsThalidomide)
                {
                    return R4.GalsavanMedicationCategoryCode.AmvvPrescription;
                }
                else if (!item.Pzn.IsNullOrEmpty())
                {
                    return R4.GalsavanMedicationCategoryCode.RegularMedication;
                }
                return null;
            }

            /// <summary>
            /// Maps the DiGA status text to the enum by exact match; any other text, including
            /// null, gives None.
            /// </summary>
            private static GalsavanMedicationPZNDiGAStatus ConvertDiGAStatusCodeToEnum(string digaStatus)
            {
                switch (digaStatus)
                {
                    case "Vorläufig aufgenommen":
                        return GalsavanMedicationPZNDiGAStatus.InTemporarily;
                    case "Dauerhaft aufgenommen":
                        return GalsavanMedicationPZNDiGAStatus.InPermanently;
                    case "Gestrichen":
                        return GalsavanMedicationPZNDiGAStatus.Removed;
                    default:
                        return GalsavanMedicationPZNDiGAStatus.None;
                }
            }

            /// <summary>
            /// Same exact-match mapping for the additional-hardware text; unknown or null text
            /// gives None.
            /// </summary>
            private static GalsavanMedicationPZNDiGAOptionalDevicesNecessity ConvertDiGAOptionalDevicesNecessityToEnum(string digaOptionalDevices)
            {
                switch (digaOptionalDevices)
                {
                    case "Keine Zusatzgeräte":
                        return GalsavanMedicationPZNDiGAOptionalDevicesNecessity.OptionalDevicesNo;
                    case "Zusatzgeräte benötigt":
                        return GalsavanMedicationPZNDiGAOptionalDevicesNecessity.OptionalDevicesNecessary;
                    case "Zusatzgeräte enthalten":
                        return GalsavanMedicationPZNDiGAOptionalDevicesNecessity.OptionalDevicesIncluded;
                    case "Zusatzgeräte optional":
                        return GalsavanMedicationPZNDiGAOptionalDevicesNecessity.OptionalDevicesOptional;
                    default:
                        return GalsavanMedicationPZNDiGAOptionalDevicesNecessity.None;
                }
            }
            #endregion
        }
        #endregion
        #endregion
    }
}
