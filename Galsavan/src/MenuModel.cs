/*
 * Holds the open state of six mutually exclusive menus (settings, user, notifications, patient,
 * insurance company, primary system), plus scan menu visibility and the primary system menu color.
 * Each open setter accepts false at any time, but accepts true only while CanShow holds. The
 * notifications menu may also open while a data service install is running. Opening one of the six
 * sets the other five to false through their own setters. The constructor copies
 * Config.Scanner.IsManualScanningEnabled into IsMenuScanVisible and keeps it in step through
 * ScannerChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GalsavanData.Configuration;
using GalsavanData.UserManagement.Entities;
using ValbeRia.Logging;
using ZalvoVel.UI.Data;
using Galsavan;

namespace Galsavan
{
    public sealed class MenuModel : ObservableObject
    {
        #region Fields

        private bool                 _IsMenuSettingsOpen;
        private bool                 _IsMenuUserOpen;
        private bool                 _IsMenuNotificationsOpen;
        private bool                 _IsMenuScanVisible;
        private bool                 _IsMenuPatientOpen;
        private bool                 _IsMenuInsuranceCompanyOpen;
        private bool                 _IsMenuPrimarySystemOpen;
        private Color                _MenuPrimarySystemColor;

        #endregion

        #region Properties

        public bool IsMenuSettingsOpen
        {
            get => _IsMenuSettingsOpen;
            set
            {
                // A refused open is silently ignored and the current value stays. The closing
                // assignments below pass this guard because their value is false, and their own
                // closing block then does not run, so the cascade goes only one level deep.
                if (!value || CanShow)
                {
                    Set(ref _IsMenuSettingsOpen, value);
                    if (IsMenuSettingsOpen)
                    {
                        IsMenuUserOpen = false;
                        IsMenuNotificationsOpen = false;
                        IsMenuPatientOpen = false;
                        IsMenuInsuranceCompanyOpen = false;
                        IsMenuPrimarySystemOpen = false;
                    }
                }
            }
        }

        public bool IsMenuUserOpen
        {
            get => _IsMenuUserOpen;
            set
            {
                if (!value || CanShow)
                {
                    Set(ref _IsMenuUserOpen, value);
                    if (IsMenuUserOpen)
                    {
                        IsMenuSettingsOpen = false;
                        IsMenuNotificationsOpen = false;
                        IsMenuPatientOpen = false;
                        IsMenuInsuranceCompanyOpen = false;
                        IsMenuPrimarySystemOpen = false;
                    }
                }
            }
        }

        public bool IsMenuNotificationsOpen
        {
            get => _IsMenuNotificationsOpen;
            set
            {
                // All notifications are marked read on any request to open this menu while it is
                // closed. This happens before the guard, so it also happens when the open is then
                // refused.
                if (!IsMenuNotificationsOpen && value)
                {
                    Singletons.ViewModels.MainWindow.Notifications.MarkAllRead();
                }
                // IsInstallingDataService is tested separately because CanShow is false during
                // that install. This lets the notifications menu open then, while the other five
                // menus stay closed.
                if (!value || CanShow || Singletons.ViewModels.MainWindow.Update.IsInstallingDataService)
                {
                    Set(ref _IsMenuNotificationsOpen, value);
                    if (IsMenuNotificationsOpen)
                    {
                        IsMenuSettingsOpen = false;
                        IsMenuUserOpen = false;
                        IsMenuPatientOpen = false;
                        IsMenuInsuranceCompanyOpen = false;
                        IsMenuPrimarySystemOpen = false;
                    }
                }
            }
        }

        /// <summary>
        /// Not part of the exclusive group, so opening a menu never changes it.
        /// </summary>
        public bool IsMenuScanVisible
        {
            get => _IsMenuScanVisible;
            set => Set(ref _IsMenuScanVisible, value);
        }

        public bool IsMenuPatientOpen
        {
            get => _IsMenuPatientOpen;
            set
            {
                if (!value || CanShow)
                {
                    Set(ref _IsMenuPatientOpen, value);
                    if (IsMenuPatientOpen)
                    {
                        IsMenuSettingsOpen = false;
                        IsMenuUserOpen = false;
                        IsMenuNotificationsOpen = false;
                        IsMenuInsuranceCompanyOpen = false;
                        IsMenuPrimarySystemOpen = false;
                    }
                }
            }
        }

        public bool IsMenuInsuranceCompanyOpen
        {
            get => _IsMenuInsuranceCompanyOpen;
            set
            {
                if (!value || CanShow)
                {
                    Set(ref _IsMenuInsuranceCompanyOpen, value);
                    if (IsMenuInsuranceCompanyOpen)
                    {
                        IsMenuSettingsOpen = false;
                        IsMenuUserOpen = false;
                        IsMenuNotificationsOpen = false;
                        IsMenuPatientOpen = false;
                        IsMenuPrimarySystemOpen = false;
                    }
                }
            }
        }

        public bool IsMenuPrimarySystemOpen
        {
            get => _IsMenuPrimarySystemOpen;
            set
            {
                if (!value || CanShow)
                {
                    Set(ref _IsMenuPrimarySystemOpen, value);

                    if (IsMenuPrimarySystemOpen)
                    {
                        IsMenuSettingsOpen = false;
                        IsMenuUserOpen = false;
                        IsMenuNotificationsOpen = false;
                        IsMenuPatientOpen = false;
                        IsMenuInsuranceCompanyOpen = false;
                    }
                }
            }
        }

        public Color MenuPrimarySystemColor
        {
            get => _MenuPrimarySystemColor;
            set => Set(ref _MenuPrimarySystemColor, value);
        }

        /// <summary>
        /// True only when the main window view model is active, has no modal dialogs and no data
        /// service install is running, and the main window view is visible and not minimized. It is
        /// evaluated on each access.
        /// </summary>
        private bool CanShow => Singletons.ViewModels.MainWindow.IsActive && !Singletons.ViewModels.MainWindow.HasModalDialogs && !Singletons.ViewModels.MainWindow.Update.IsInstallingDataService && Singletons.Views.MainWindow.IsVisible && Singletons.Views.MainWindow.WindowState != WindowState.Minimized;
        #endregion

        #region Public Methods
        public MenuModel()
        {
            IsMenuScanVisible = Config.Scanner.IsManualScanningEnabled;
            // Starts as black until other code sets a color.
            MenuPrimarySystemColor = Colors.Black;

            Config.Scanner.ScannerChanged      += Config_ScannerChanged;
        }

        #endregion

        #region Non-public Methods

        /// <summary>
        /// Reads the setting again on every scanner change; the event arguments are not used.
        /// </summary>
        private void Config_ScannerChanged(object sender, EventArgs e)
        {
            IsMenuScanVisible = Config.Scanner.IsManualScanningEnabled;
        }

        #endregion
    }
}
