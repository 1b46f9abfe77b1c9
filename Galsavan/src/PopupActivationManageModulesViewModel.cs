/*
 * Holds the on/off state of two licensed modules for an activation popup, seeded from the current
 * UI configuration's license at construction, plus a read-only flag for whether the base module is
 * active. Setting ModuleHzv also sets ModuleAdFree to the same value.
 */
using ObnoNix.Models;
using ZalvoVel.UI;
using ZalvoVel.UI.Controls;

namespace Galsavan
{
    public sealed class PopupActivationManageModulesViewModel : ViewModelBase
    {
        #region Fields

        private bool _ModuleAdFree;
        private bool _ModuleHzv;

        #endregion

        #region Properties

        public PopupActivationManageModules View { get; private set; }

        public bool ModuleAdFree
        {
            get { return _ModuleAdFree; }
            set
            {
                Set(ref _ModuleAdFree, value);
            }
        }

        public bool ModuleHzv
        {
            get { return _ModuleHzv; }
            set
            {
                Set(ref _ModuleHzv, value);
                ModuleAdFree = value;
            }
        }

        public bool IsBaseActive => Config.ViewState.CurrentUiConfig?.License?.IsModuleBaseActive ?? false;

        #endregion

        #region Constructors

        public PopupActivationManageModulesViewModel(PopupActivationManageModules view)
        {
            View = view;
            // ModuleHzv is assigned first because its setter overwrites ModuleAdFree. The next
            // line then restores the licensed ModuleAdFree value; swapping the two lines would
            // lose it.
            ModuleHzv = Config.ViewState.CurrentUiConfig?.License?.ModuleHzv ?? false;
            ModuleAdFree = Config.ViewState.CurrentUiConfig?.License?.ModuleAdFree ?? false;
        }

        #endregion
    }
}
