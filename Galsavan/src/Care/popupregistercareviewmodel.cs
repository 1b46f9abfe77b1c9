using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using ObnoNix;
using GalsavanData;
using GalsavanData.Care.Entities;
using GalsavanData.Care.Results;
using GalsavanData.UserManagement.Entities;
using ZalvoVel.UI;

namespace Galsavan.Care
{
    /// <summary>
    /// The view model for the PopupRegisterCare view.
    /// </summary>
    public sealed class PopupRegisterCareViewModel : ObnoNix.Models.ViewModelBase
    {
        /// <summary>
        /// Pages are steps 0 to 2, and the value 3 means the wizard is done (see IsFinished).
        /// CanGoForward holds below 2, and IsLastStep holds at exactly 2.
        /// </summary>
        private int _MaxWizardSteps = 3;
        
        /// <summary>
        /// Gets the next step command.
        /// </summary>
        public Command NextStepCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.NextStepCommand,
                    () => new Command(NextStepCommand_Execute));
            }
        }

        /// <summary>
        /// Gets the previous step command.
        /// </summary>
        public Command PreviousStepCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.PreviousStepCommand,
                    () => new Command(PreviousStepCommand_Execute));
            }
        }

        /// <summary>
        /// Gets the save command.
        /// </summary>
        public Command SaveCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.SaveCommand,
                    () => new Command(SaveCommand_Execute));
            }
        }

        /// <summary>
        /// Gets the cancel command.
        /// </summary>
        public Command CancelCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.CancelCommand,
                    () => new Command(CancelCommand_Execute));
            }
        }

        /// <summary>
        /// Gets the close command.
        /// </summary>
        public Command CloseCommand
        {
            get
            {
                return RegisterCommand(
                    () => this.CloseCommand,
                    () => new Command(CloseCommand_Execute));
            }
        }

        /// <summary>
        /// Gets the assigned view.
        /// </summary>
        public PopupRegisterCare View { get; private set; }

        private string _PromoCode;
        private string _Name;
        private string _Street;
        private string _Postcode;
        private string _City;
        private string _Email;
        private string _PhoneNumber;
        private bool _HasInvoiceAddress;
        private string _InvoiceStreet;
        private string _InvoicePostcode;
        private string _InvoiceCity;
        private string _InvoiceEmail;
        private string _InvoicePhoneNumber;
        private string _AccountEmail;
        private ObservableCollection<CarePartner> _Partners;
        private CarePartner _SelectedPartner;
        private CareFacility _Facility;
        private CareLicense _License;
        private GalsavanUser _User;
        private int _CurrentWizardStep;

        
        // Registration
        /// <summary>
        /// The promo- or partner-code
        /// </summary>
        public string PromoCode
        {
            get => _PromoCode;
            set => base.Set(ref _PromoCode, value, nameof(PromoCode));
        }

        /// <summary>
        /// Name of the facility.
        /// </summary>
        public string Name
        {
            get => _Name;
            set => base.Set(ref _Name, value, nameof(Name));
        }
        
        
        /// <summary>
        /// Street address of the facility.
        /// </summary>
        public string Street
        {
            get => _Street;
            set => base.Set(ref _Street, value, nameof(Street));
        }

        /// <summary>
        /// Postcode of the facility.
        /// </summary>
        public string Postcode
        {
            get => _Postcode;
            set => base.Set(ref _Postcode, value, nameof(Postcode));
        }

        /// <summary> 
        /// City of the facility.
        /// </summary>
        public string City
        {
            get => _City;
            set => base.Set(ref _City, value, nameof(City));
        }

        /// <summary>
        /// Email of the facility.
        /// </summary>
        public string Email
        {
            get => _Email;
            set => base.Set(ref _Email, value, nameof(Email));
        }


        /// <summary>
        /// Phone number of the facility.
        /// </summary>
        public string PhoneNumber
        {
            get => _PhoneNumber;
            set => base.Set(ref _PhoneNumber, value, nameof(PhoneNumber));
        }

        /// <summary>
        /// Indicates if a different invoice address is provided.
        /// </summary>
        public bool HasInvoiceAddress
        {
            get => _HasInvoiceAddress;
            set => base.Set(ref _HasInvoiceAddress, value, nameof(HasInvoiceAddress));
        }

        /// <summary>
        /// Invoice street address of the facility (if different).
        /// </summary>
        public string InvoiceStreet
        {
            get => _InvoiceStreet;
            set => base.Set(ref _InvoiceStreet, value, nameof(InvoiceStreet));
        }
        
        /// <summary>
        /// Invoice postcode of the facility (if different).
        /// </summary>
        public string InvoicePostcode
        {
            get => _InvoicePostcode;
            set => base.Set(ref _InvoicePostcode, value, nameof(InvoicePostcode));
        }

        /// <summary>
        /// Invoice city of the facility (if different).
        /// </summary>
        public string InvoiceCity
        {
            get => _InvoiceCity;
            set => base.Set(ref _InvoiceCity, value, nameof(InvoiceCity));
        }

        /// <summary>
        /// Invoice email of the facility (if different).
        /// </summary>
        public string InvoiceEmail
        {
            get => _InvoiceEmail;
            set => base.Set(ref _InvoiceEmail, value, nameof(InvoiceEmail));
        }

        /// <summary>
        /// Invoice phone number of the facility (if different).
        /// </summary>
        public string InvoicePhoneNumber
        {
            get => _InvoicePhoneNumber;
            set => base.Set(ref _InvoicePhoneNumber, value, nameof(InvoicePhoneNumber));
        }
        
        /// <summary>
        /// Account email-address for the user.
        /// </summary>
        public string AccountEmail
        {
            get => _AccountEmail;
            set => base.Set(ref _AccountEmail, value, nameof(AccountEmail));
        }

        /// <summary>
        /// All available partners.
        /// </summary>
        public ObservableCollection<CarePartner> Partners
        {
            get => _Partners;
            set => base.Set(ref _Partners, value, nameof(Partners));
        }

        /// <summary>
        /// The selected partner.
        /// </summary>
        public CarePartner SelectedPartner
        {
            get => _SelectedPartner;
            set => base.Set(ref _SelectedPartner, value, nameof(SelectedPartner));
        }

        /// <summary>
        /// The created facility.
        /// </summary>
        public CareFacility Facility
        {
            get => _Facility;
            set => base.Set(ref _Facility, value, nameof(Facility));
        }

        /// <summary>
        /// The created license.
        /// </summary>
        public CareLicense License
        {
            get => _License;
            set => base.Set(ref _License, value, nameof(License));
        }

        /// <summary>
        /// The created user.
        /// </summary>
        public GalsavanUser User
        {
            get => _User;
            set => base.Set(ref _User, value, nameof(User));
        }

        /// <summary>
        /// Current wizard step (0 = registration, 1 = order, 2 = summary).
        /// </summary>
        public int CurrentWizardStep
        {
            get => _CurrentWizardStep;
            set
            {
                // The dependent flags are raised only when the value really changes. CanGoBack,
                // CanGoForward and IsLastStep have no backing fields, so nothing else announces
                // them. IsFinished is not raised here; it is announced in UpdateCompletionStatus.
                if (base.Set(ref _CurrentWizardStep, value, nameof(CurrentWizardStep)))
                {
                    base.RaisePropertyChanged(nameof(CanGoBack));
                    base.RaisePropertyChanged(nameof(CanGoForward));
                    base.RaisePropertyChanged(nameof(IsLastStep));
                    
                    // Update summary when moving to summary step
                    if (CurrentWizardStep == 2)
                    {
                        // This runs every time step 2 is entered. Going back to the order page and
                        // forward again recalculates the summary from the order view's current
                        // state.
                        UpdateSummary();
                    }
                }
            }
        }

        /// <summary>
        /// Indicates if back navigation is possible.
        /// </summary>
        public bool CanGoBack => CurrentWizardStep > 0 && CurrentWizardStep != _MaxWizardSteps || this.RegistrationStepStatus == ProcessingStepStatus.Failed;

        /// <summary>
        /// Indicates if forward navigation is possible.
        /// </summary>
        public bool CanGoForward => CurrentWizardStep < _MaxWizardSteps-1;

        /// <summary>
        /// Indicates if this is the last step (summary page).
        /// </summary>
        public bool IsLastStep => CurrentWizardStep == _MaxWizardSteps-1;

        /// <summary>
        /// Indicates if the dialog requires to be closed.
        /// </summary>
        public bool IsFinished => CurrentWizardStep == _MaxWizardSteps;

        // === ORDERING ===
        private string _SelectedLicense;

        /// <summary>
        /// Selected license name for display in summary.
        /// </summary>
        public string SelectedLicense
        {
            get => _SelectedLicense;
            set => base.Set(ref _SelectedLicense, value, nameof(SelectedLicense));
        }



        /// <summary>
        /// These cost fields are written only by RecalculateSummaryCosts, through private setters,
        /// and are always recalculated together.
        /// </summary>
        private float _BaseCostX;
        private float _AdditionalUserPriceXp;
        private int _TotalUsers;
        private int _UsersChargedCount;
        private float _AdditionalUsersCost;
        private float _TotalCost;

        /// <summary>
        /// Base costs (license price X + selected additional modules) in EUR.
        /// </summary>
        public float BaseCostX
        {
            get => _BaseCostX;
            private set
            {
                if (base.Set(ref _BaseCostX, value, nameof(BaseCostX)))
                {
                    // The formatted text is read from BaseCostX and has no field of its own, so it
                    // has to be raised together with it.
                    base.RaisePropertyChanged(nameof(BaseCostXOutput));
                }
            }
        }

        /// <summary>
        /// Formatted output for BaseCostX with EUR
        /// </summary>
        public string BaseCostXOutput
        {
            get { return GalsavanConvert.NumberToString(this.BaseCostX, true) + " €"; }
        }

        /// <summary>
        /// Price per additional user (XP = 30% of X) in EUR.
        /// </summary>
        public float AdditionalUserPriceXp
        {
            get => _AdditionalUserPriceXp;
            private set
            {
                if (base.Set(ref _AdditionalUserPriceXp, value, nameof(AdditionalUserPriceXp)))
                {
                    // Raised for the same reason as BaseCostXOutput: the text is derived from this
                    // value.
                    base.RaisePropertyChanged(nameof(AdditionalUserPriceXpOutput));
                }
            }
        }

        /// <summary>
        /// Formatted output for AdditionalUserPriceXp with EUR
        /// </summary>
        public string AdditionalUserPriceXpOutput
        {
            get { return GalsavanConvert.NumberToString(this.AdditionalUserPriceXp, true) + " €"; }
        }

        /// <summary>
        /// Total number of users (included + additional).
        /// </summary>
        public int TotalUsers
        {
            get => _TotalUsers;
            private set => base.Set(ref _TotalUsers, value, nameof(TotalUsers));
        }

        /// <summary>
        /// Number of users that are charged (additional users - 2 free users).
        /// </summary>
        public int UsersChargedCount
        {
            get => _UsersChargedCount;
            private set => base.Set(ref _UsersChargedCount, value, nameof(UsersChargedCount));
        }

        /// <summary>
        /// Costs for additional users in EUR.
        /// </summary>
        public float AdditionalUsersCost
        {
            get => _AdditionalUsersCost;
            private set
            {
                if (base.Set(ref _AdditionalUsersCost, value, nameof(AdditionalUsersCost)))
                {
                    // Derived text, raised together with the value it formats.
                    base.RaisePropertyChanged(nameof(AdditionalUsersCostOutput));
                }
            }
        }

        /// <summary>
        /// Formatted output for AdditionalUsersCost with EUR
        /// </summary>
        public string AdditionalUsersCostOutput
        {
            get { return GalsavanConvert.NumberToString(this.AdditionalUsersCost, true) + " €"; }
        }

        /// <summary>
        /// Total costs in EUR.
        /// </summary>
        public float TotalCost
        {
            get => _TotalCost;
            private set
            {
                if (base.Set(ref _TotalCost, value, nameof(TotalCost)))
                {
                    // Derived text, raised together with the value it formats.
                    base.RaisePropertyChanged(nameof(TotalCostOutput));
                }
            }
        }

        /// <summary>
        /// Formatted output for TotalCost with EUR
        /// </summary>
        public string TotalCostOutput
        {
            get { return GalsavanConvert.NumberToString(this.TotalCost, true) + " €"; }
        }

        // === PROCESSING ===
        private int _CurrentProcessingStep;
        /// <summary>
        /// There is one status per processing step. Each Update…Status method that reports Success
        /// sets the next step to InProgress. Any other status leaves CurrentProcessingStep where it
        /// is.
        /// </summary>
        private ProcessingStepStatus _RegistrationStepStatus;
        private ProcessingStepStatus _OrderStepStatus;
        private ProcessingStepStatus _LicenseStepStatus;
        private ProcessingStepStatus _SystemRegistrationStepStatus;
        private ProcessingStepStatus _CompletionStepStatus;
        private ObservableCollection<string> _ProcessingStepStatusMessages;

        /// <summary>
        /// Status messages of the processing steps.
        /// </summary>
        public ObservableCollection<string> ProcessingStepStatusMessages
        {
            get => _ProcessingStepStatusMessages;
            set => base.Set(ref _ProcessingStepStatusMessages, value, nameof(ProcessingStepStatusMessages));
        }

        /// <summary>
        /// Current processing step (0 = registration, 1 = order, 2 = license, 3 = system registration, 4 = completion).
        /// </summary>
        public int CurrentProcessingStep
        {
            get => _CurrentProcessingStep;
            set => base.Set(ref _CurrentProcessingStep, value, nameof(CurrentProcessingStep));
        }

        /// <summary>
        /// Status of the registration step.
        /// </summary>
        public ProcessingStepStatus RegistrationStepStatus
        {
            get => _RegistrationStepStatus;
            set => base.Set(ref _RegistrationStepStatus, value, nameof(RegistrationStepStatus));
        }

        /// <summary>
        /// Status of the order step.
        /// </summary>
        public ProcessingStepStatus OrderStepStatus
        {
            get => _OrderStepStatus;
            set => base.Set(ref _OrderStepStatus, value, nameof(OrderStepStatus));
        }

        /// <summary>
        /// Status of the license step.
        /// </summary>
        public ProcessingStepStatus LicenseStepStatus
        {
            get => _LicenseStepStatus;
            set => base.Set(ref _LicenseStepStatus, value, nameof(LicenseStepStatus));
        }

        /// <summary>
        /// Status of the system registration step.
        /// </summary>
        public ProcessingStepStatus SystemRegistrationStepStatus
        {
            get => _SystemRegistrationStepStatus;
            set => base.Set(ref _SystemRegistrationStepStatus, value, nameof(SystemRegistrationStepStatus));
        }

        /// <summary>
        /// Status of the completion step.
        /// </summary>
        public ProcessingStepStatus CompletionStepStatus
        {
            get => _CompletionStepStatus;
            set => base.Set(ref _CompletionStepStatus, value, nameof(CompletionStepStatus));
        }

        /// <summary>
        /// Indicates if the processing is currently running.
        /// </summary>
        public bool IsProcessing => !IsLastStep && RegistrationStepStatus != ProcessingStepStatus.NotStarted && CompletionStepStatus != ProcessingStepStatus.Success;

        /// <summary>
        /// Initializes a new instance of the PopupRegisterCareViewModel class.
        /// </summary>
        public PopupRegisterCareViewModel(PopupRegisterCare view)
        {
            View = view;
            User = new GalsavanUser(true);
            // The field is already 0 at this point. UpdateSummary runs only for step 2, so the
            // order view is not read while the view model is being built.
            CurrentWizardStep = 0;
            // This also creates the message collection, so bindings see an empty list instead of
            // null.
            ResetProcessingSteps();
            // The partner service is called synchronously from the constructor. If the status is
            // not OK, Partners stays null and no partner is selected.
            LoadData();
        }

        /// <summary>
        /// Resets all processing steps to their initial state.
        /// </summary>
        private void ResetProcessingSteps()
        {
            CurrentProcessingStep = 0;
            RegistrationStepStatus = ProcessingStepStatus.NotStarted;
            OrderStepStatus = ProcessingStepStatus.NotStarted;
            LicenseStepStatus = ProcessingStepStatus.NotStarted;
            SystemRegistrationStepStatus = ProcessingStepStatus.NotStarted;
            CompletionStepStatus = ProcessingStepStatus.NotStarted;
            ProcessingStepStatusMessages = new ObservableCollection<string>();
        }

        /// <summary>
        /// Loads the available partners.
        /// </summary>
        public void LoadData()
        {
            var result = Singletons.Session.CareClient.GetPartners();
            if ((int)result.Status == (int)HttpStatusCode.OK)
            {
                Partners = new ObservableCollection<CarePartner>(result.Partners);
                // The entry named "-" is preselected. If no partner has that name, SelectedPartner
                // is null.
                SelectedPartner = Partners.FirstOrDefault(x => x.Name == "-");
            }
        }

        // === WIZARD LOGIC METHODS ===

        /// <summary>
        /// Execute next step command.
        /// </summary>
        private void NextStepCommand_Execute()
        {
            // Step 0 = registration, Step 1 = order, Step 2 = summary
            if (CurrentWizardStep < _MaxWizardSteps)
            {
                // Validate current step before proceeding
                bool canProceed = true;
                
                // Only steps 0 and 1 have a validation case. canProceed stays true for any other
                // step.
                switch (CurrentWizardStep)
                {
                    case 0: // Registration
                        canProceed = ValidateRegistrationStep();
                        break;
                        
                    case 1: // Order
                        canProceed = ValidateOrderStep();
                        break;
                }
                
                // A failed check keeps the current step. The order check also shows a warning
                // dialog.
                if (canProceed)
                {
                    CurrentWizardStep++;
                }
            }
        }

        /// <summary>
        /// Execute previous step command.
        /// </summary>
        private void PreviousStepCommand_Execute()
        {
            // Only the lower bound is checked here; CanGoBack is not consulted.
            if (CurrentWizardStep > 0)
            {
                CurrentWizardStep--;
            }
        }

        public void SaveCommand_Execute()
        {
            // The step has to be past 2 before RegistrationStepStatus is set. IsProcessing
            // requires IsLastStep to be false, so it only turns true once the wizard has left the
            // summary page.
            this.CurrentWizardStep++;
            
            // Check selected license
            if (this.View.ContentOrder.ViewModel?.SelectedOrderLicense == null)
            {
                Dialog.Warning("Bestellung", "Bitte wählen Sie eine Lizenz aus.");
                return;
            }
            
            View.Validate();
            if (!View.IsValid)
            {
                return;
            }
            
            // This only marks the first processing step. The later steps move forward through the
            // Update…Status methods.
            this.RegistrationStepStatus = ProcessingStepStatus.InProgress;
            // IsProcessing is computed from IsLastStep, RegistrationStepStatus and
            // CompletionStepStatus. None of their setters raises it, so it has to be raised
            // explicitly after they change.
            this.RaisePropertyChanged(nameof(IsProcessing));
        }
        
        /// <summary>
        /// Update registration step status and progress to next step.
        /// </summary>
        public void UpdateRegistrationStatus(ProcessingStepStatus status)
        {
            this.RegistrationStepStatus = status;
            
            // Only Success hands over to the order step. Failed or Waiting leaves
            // CurrentProcessingStep at 0.
            if (status == ProcessingStepStatus.Success)
            {
                this.CurrentProcessingStep = 1; // Move to Order step
                this.OrderStepStatus = ProcessingStepStatus.InProgress;
            }
            
            // CanGoBack also depends on RegistrationStepStatus. Once registration has failed,
            // going back is allowed even at step 3, where the step check alone blocks it.
            base.RaisePropertyChanged(nameof(CanGoBack));
        }

        /// <summary>
        /// Update order step status and progress to next step.
        /// </summary>
        public void UpdateOrderStatus(ProcessingStepStatus status)
        {
            this.OrderStepStatus = status;
            
            // Only Success moves on to the licence step.
            if (status == ProcessingStepStatus.Success)
            {
                this.CurrentProcessingStep = 2; // Move to License step
                this.LicenseStepStatus = ProcessingStepStatus.InProgress;
            }
        }

        /// <summary>
        /// Update license step status and progress to next step.
        /// Can be called multiple times for Provision operations (Waiting → Success).
        /// </summary>
        public void UpdateLicenseStatus(ProcessingStepStatus status)
        {
            this.LicenseStepStatus = status;
            
            // Mark as completed (Success) or waiting (Waiting = Provision still pending)
            if (status == ProcessingStepStatus.Success || status == ProcessingStepStatus.Waiting)
            {
                // Waiting counts as progress here, so the licence step may be reported twice
                // (Waiting, then Success). Every Success or Waiting call sets
                // CurrentProcessingStep to 3 and SystemRegistrationStepStatus to InProgress again,
                // whatever it held before.
                this.CurrentProcessingStep = 3; // Move to SystemRegistration step
                this.SystemRegistrationStepStatus = ProcessingStepStatus.InProgress;
            }
        }

        /// <summary>
        /// Update system registration step status and progress to final step.
        /// </summary>
        public void UpdateSystemRegistrationStatus(ProcessingStepStatus status)
        {
            this.SystemRegistrationStepStatus = status;
            
            // Only Success moves on to the completion step.
            if (status == ProcessingStepStatus.Success)
            {
                this.CurrentProcessingStep = 4; // Move to Completion step
                this.CompletionStepStatus = ProcessingStepStatus.InProgress;
            }
        }

        /// <summary>
        /// Update completion step status.
        /// </summary>
        public void UpdateCompletionStatus(ProcessingStepStatus status)
        {
            this.CompletionStepStatus = status;

            // IsProcessing turns false once CompletionStepStatus is Success.
            this.RaisePropertyChanged(nameof(IsProcessing));
            // IsFinished depends only on CurrentWizardStep, but it is announced only here, after
            // completion has been reported.
            this.RaisePropertyChanged(nameof(IsFinished));
        }

        /// <summary>
        /// Cancels the dialog without saving.
        /// </summary>
        private void CancelCommand_Execute()
        {
            View.Close();
        }

        /// <summary>
        /// Closes the dialog after successful registration.
        /// </summary>
        private void CloseCommand_Execute()
        {
            View.Close(true);
        }

        /// <summary>
        /// Validates the registration step before proceeding.
        /// </summary>
        private bool ValidateRegistrationStep()
        {
            // The registration page is judged entirely by the view's own validation result.
            return View.Validate();
        }

        /// <summary>
        /// Validates the order step before proceeding.
        /// </summary>
        private bool ValidateOrderStep()
        {
            // Check if a license is selected
            if (View.ContentOrder.ViewModel?.SelectedOrderLicense == null)
            {
                Dialog.Warning("Bestellung", "Bitte wählen Sie eine Lizenz aus.");
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Updates summary values from the order view.
        /// </summary>
        private void UpdateSummary()
        {
            var orderViewModel = View.ContentOrder.ViewModel;
            
            // Update license name
            if (orderViewModel?.SelectedOrderLicense != null)
            {
                // The licence name is copied once, when step 2 is entered. Later changes on the
                // order page are not reflected until the summary is entered again.
                this.SelectedLicense = orderViewModel.SelectedOrderLicense.Name;
            }
            else
            {
                // This text is shown on the summary in place of a licence name when none is
                // selected.
                this.SelectedLicense = "Keine Lizenz ausgewählt";
            }
            
            // Calculate costs
            RecalculateSummaryCosts();
        }
        
        /// <summary>
        /// Recalculates cost values based on selected license and modules.
        /// </summary>
        private void RecalculateSummaryCosts()
        {
            var orderViewModel = View.ContentOrder.ViewModel;
            
            // Without an order view model, every figure shows 0 rather than keeping the values
            // from an earlier visit.
            if (orderViewModel == null)
            {
                // Reset all values
                this.BaseCostX = 0;
                this.AdditionalUserPriceXp = 0;
                this.TotalUsers = 0;
                this.UsersChargedCount = 0;
                this.AdditionalUsersCost = 0;
                this.TotalCost = 0;
                return;
            }
            
            // With no licence selected, price and included users count as 0, but selected modules
            // are still summed. Example: licence 100, one extra module 20 → X = 120, XP = 36; 5
            // additional users → 3 charged → 108; total 228.
            float licensePrice = orderViewModel.SelectedOrderLicense?.Price ?? 0;
            int includedUsers = orderViewModel.SelectedOrderLicense?.IncludedUsers ?? 0;
            
            // Sum up prices of selected modules that are not included in the license
            float modulesPrice = 0;
            if (orderViewModel.OrderModules != null)
            {
                foreach (var module in orderViewModel.OrderModules)
                {
                    // Modules that are already included in the licence add nothing, even when they
                    // are selected.
                    if (module.IsSelected && !module.IsIncluded)
                    {
                        modulesPrice += module.Price;
                    }
                }
            }
            
            // Base Cost X = License + selected additional modules
            this.BaseCostX = licensePrice + modulesPrice;
            
            // Per Additional User Cost XP = 30% of Base Cost X
            this.AdditionalUserPriceXp = this.BaseCostX * 0.3f;
            
            // Total users
            this.TotalUsers = includedUsers + orderViewModel.AdditionalUsers;
            
            // Users charged = additional users - 2 free ones
            this.UsersChargedCount = orderViewModel.AdditionalUsers - 2;
            // The first two additional users are free. With 0 to 2 additional users the
            // subtraction is negative, so it is clamped to 0 to keep the user cost from going
            // below zero. TotalUsers still counts every additional user.
            if (this.UsersChargedCount < 0) this.UsersChargedCount = 0;
            
            // Additional Users Total Cost = XP * UsersChargedCount
            this.AdditionalUsersCost = this.AdditionalUserPriceXp * this.UsersChargedCount;
            
            // Total Cost = Base Cost X + Additional Users Cost
            this.TotalCost = this.BaseCostX + this.AdditionalUsersCost;
        }

        /// <summary>
        /// Status of a processing step.
        /// </summary>
        public enum ProcessingStepStatus
        {
            NotStarted = 0,
            InProgress = 1,
            Success = 2,
            Failed = 3,
            /// <summary>
            /// Only UpdateLicenseStatus treats Waiting as progress; the other steps advance on
            /// Success alone.
            /// </summary>
            Waiting = 4,
        }
    }
}
