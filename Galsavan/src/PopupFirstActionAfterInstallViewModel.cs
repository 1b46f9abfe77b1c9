/*
 * Backs a popup shown after installation whose three commands lead to registration, login, or
 * registration with activation. Each command hands the call on to the matching method of the view,
 * and the only state kept here is the colour of the offer text.
 */
using System.Windows.Media;
using ObnoNix.Models;
using ZalvoVel.UI;

namespace Galsavan
{
    public sealed class PopupFirstActionAfterInstallViewModel : ViewModelBase
    {
        #region Members

        private Color _ColorOfferText;

        #endregion Members

        #region Properties

        /// <summary>
        /// The popup that performs the actions; each command below forwards to a method of this
        /// view.
        /// </summary>
        public PopupFirstActionAfterInstall View { get; private set; }

        public Command OpenRegisterCommand
        {
            get
            {
                return RegisterCommand(() => OpenRegisterCommand,
                                  () => new Command(OpenRegisterCommand_Execute)
                );
            }
        }

        public Command OpenLoginCommand
        {
            get
            {
                return RegisterCommand(() => OpenLoginCommand,
                                  () => new Command(OpenLoginCommand_Execute)
                );
            }
        }

        public Command OpenPopupRegisterVidalAndActivationCommand
        {
            get
            {
                return RegisterCommand(() => OpenPopupRegisterVidalAndActivationCommand,
                                  () => new Command(OpenPopupRegisterVidalAndActivationCommand_Execute)
                );
            }
        }

        public Color ColorOfferText
        {
            get { return _ColorOfferText; }
            set { Set(ref _ColorOfferText, value); }
        }

        #endregion Properties

        #region Constructors

        public PopupFirstActionAfterInstallViewModel(PopupFirstActionAfterInstall view)
        {
            View = view;
            // The offer text starts in the RedL1 colour of GalsavanColors.
            ColorOfferText = ObnoNix.UI.GalsavanColors.RedL1;
        }

        #endregion Constructors

        #region Commands

        /// <summary>
        /// Register, login and activation commands hold no logic of their own and delegate to the
        /// view's handlers of the same name.
        /// </summary>
        private void OpenRegisterCommand_Execute()
        {
            View.OpenRegisterCommand_Execute();
        }

        private void OpenLoginCommand_Execute()
        {
            View.OpenLoginCommand_Execute();
        }

        private void OpenPopupRegisterVidalAndActivationCommand_Execute()
        {
            View.OpenPopupRegisterVidalAndActivationCommand_Execute();
        }

        #endregion Commands
    }
}
