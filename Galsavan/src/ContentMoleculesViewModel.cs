/*
 * Backs a molecule search screen. SetSearchText loads matching molecules in the background,
 * leaving out those already chosen. SelectMoleculeCommand moves a molecule between Molecules and
 * SelectedMolecules, with at most three chosen. Each change to SelectedMolecules recomputes the
 * selection flags and the three hint texts. ShowPackagesCommand fetches packages for the chosen
 * molecule ids and keeps those that match the requested search mode. It then passes them, with a
 * title taken from the matching hint, to the shared ContentMoleculeDetails view model and shows
 * the details panel.
 */
using System.Collections.Specialized;
using GalsavanData.DataService;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel.Text;
using ZalvoVel.UI;
using ObnoNix.Models;
using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using ZalvoVel.Extensions;

namespace Galsavan
{
    public sealed class ContentMoleculesViewModel : ViewModelBase, IContentViewModel
    {
        #region Properties

        /// <summary>
        /// Returns the shared view instance held in Singletons, and the explicit interface property
        /// below hands out that same instance.
        /// </summary>
        public ContentMolecules View
        {
            get
            {
                return Singletons.Views.ContentMolecules;
            }
        }

        IContentView IContentViewModel.View
        {
            get
            {
                return View;
            }
        }

        public Command<GalsavanMolecule> SelectMoleculeCommand
        {
            get
            {
                // The factory builds a command that passes the clicked molecule to
                // SelectMoleculeCommand_Execute.
                return RegisterCommand(() => SelectMoleculeCommand, () =>
                {
                    return new Command<GalsavanMolecule>(SelectMoleculeCommand_Execute);
                });
            }
        }

        public Command<MoleculeSearchMode> ShowPackagesCommand
        {
            get
            {
                return RegisterCommand(() => ShowPackagesCommand, () =>
                {
                    return new Command<MoleculeSearchMode>(ShowPackagesCommand_Execute);
                });
            }
        }

        private string _SearchText;
        public string SearchText
        {
            get
            {
                return _SearchText;
            }
            set
            {
                Set(ref _SearchText, value);
            }
        }

        private Int32 _ItemCount;
        public Int32 ItemCount
        {
            get
            {
                return _ItemCount;
            }
            set
            {
                Set(ref _ItemCount, value);
            }
        }

        private GalsavanMoleculeCollection _Molecules;
        public GalsavanMoleculeCollection Molecules
        {
            get
            {
                return _Molecules;
            }
            set
            {
                Set(ref _Molecules, value);
            }
        }

        private GalsavanMoleculeCollection _SelectedMolecules;
        public GalsavanMoleculeCollection SelectedMolecules
        {
            get
            {
                return _SelectedMolecules;
            }
            // The handler is detached from the old collection before the swap and attached to the
            // new one, so only edits to the current collection update the hints. Swapping alone
            // does not run the handler, so the flags and hints keep their old values until the new
            // collection changes.
            set
            {
                if (SelectedMolecules != null)
                {
                    SelectedMolecules.CollectionChanged -= SelectedMolecules_CollectionChanged;
                }
                Set(ref _SelectedMolecules, value);
                if (SelectedMolecules != null)
                {
                    SelectedMolecules.CollectionChanged += SelectedMolecules_CollectionChanged;
                }
            }
        }

        /// <summary>
        /// This flag, CanSearchMultipleExclusive and the three hint strings are written only by
        /// SelectedMolecules_CollectionChanged.
        /// </summary>
        private Boolean _HasSelectedMolecules;
        public Boolean HasSelectedMolecules
        {
            get
            {
                return _HasSelectedMolecules;
            }
            set
            {
                Set(ref _HasSelectedMolecules, value);
            }
        }

        private Boolean _CanSearchMultipleExclusive;
        public Boolean CanSearchMultipleExclusive
        {
            get
            {
                return _CanSearchMultipleExclusive;
            }
            set
            {
                Set(ref _CanSearchMultipleExclusive, value);
            }
        }

        private String _SearchModeSingleHint;
        public String SearchModeSingleHint
        {
            get
            {
                return _SearchModeSingleHint;
            }
            set
            {
                Set(ref _SearchModeSingleHint, value);
            }
        }

        private String _SearchModeMultipleExclusiveHint;
        public String SearchModeMultipleExclusiveHint
        {
            get
            {
                return _SearchModeMultipleExclusiveHint;
            }
            set
            {
                Set(ref _SearchModeMultipleExclusiveHint, value);
            }
        }

        private String _SearchModeMultipleInclusiveHint;
        public String SearchModeMultipleInclusiveHint
        {
            get
            {
                return _SearchModeMultipleInclusiveHint;
            }
            set
            {
                Set(ref _SearchModeMultipleInclusiveHint, value);
            }
        }

        #endregion Properties

        #region Constructors

        public ContentMoleculesViewModel()
        {
            // Assigning through the setter attaches the change handler. An empty collection raises
            // no change, so the hints stay null until the first selection.
            SelectedMolecules = new GalsavanMoleculeCollection();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Returns true only when a new fetch was started. It returns false when the main content
        /// is busy, or when the trimmed text equals the current SearchText: "  abc " against "abc"
        /// fetches nothing.
        /// </summary>
        public Boolean SetSearchText(String searchText)
        {
            if (Singletons.ViewModels.MainWindowContent.IsBusy == false)
            {
                searchText = searchText?.Trim();
                // The comparison uses the trimmed text, so changes that only add or remove
                // whitespace never trigger a query.
                Boolean fetch = searchText != SearchText;
                SearchText = searchText;
                if (fetch == true)
                {
                    Async.Create(() =>
                    {
                        try
                        {
                            // The busy flag is set inside the background work and cleared in
                            // finally, so it is reset even if GetMolecules throws.
                            Singletons.ViewModels.MainWindowContent.IsBusy = true;
                            // Null or empty text passes null to the collection instead of querying
                            // the service. Molecules whose Id is already in SelectedMolecules are
                            // dropped, so a molecule never shows in both lists.
                            return new GalsavanMoleculeCollection((SearchText.IsNullOrEmpty() == true ? null : Singletons.Session.DataServiceClient.GetMolecules(SearchText).Where(molecule => SelectedMolecules.None(selected => selected.Id == molecule.Id))));
                        }
                        finally
                        {
                            Singletons.ViewModels.MainWindowContent.IsBusy = false;
                        }
                    }).Run((result) =>
                    {
                        // Runs after the work completes and publishes the count and the list
                        // together.
                        ItemCount = result.Count;
                        Molecules = result;
                    });
                    return true;
                }
            }
            return false;
        }

        public IEnumerable<SearchTag> GetSearchTags()
        {
            yield break;
        }

        public void RemoveSearchTag(SearchTag tag)
        {
        }

        private void SelectMoleculeCommand_Execute(GalsavanMolecule parameter)
        {
            // Membership is decided by Id. A chosen molecule is deselected and put back at the
            // front of Molecules, while an unchosen one is moved out of Molecules into the
            // selection.
            if (SelectedMolecules.Any(molecule => molecule.Id == parameter.Id) == true)
            {
                SelectedMolecules.Remove(parameter);
                Molecules.Insert(0, parameter);
                parameter.IsChecked = false;
            }
            else
            {
                if (SelectedMolecules.Count < 3)
                {
                    SelectedMolecules.Add(parameter);
                    Molecules.Remove(parameter);
                    parameter.IsChecked = true;
                }
                else
                {
                    // A fourth selection is refused with a warning. IsChecked is forced to false
                    // so the item does not show as chosen.
                    Dialog.Warning("Wirkstoffsuche", "Es können maximal 3 Wirkstoffe für die Suche verwendet werden.");
                    parameter.IsChecked = false;
                }
            }
        }

        private void ShowPackagesCommand_Execute(MoleculeSearchMode parameter)
        {
            Async.Create(() =>
            {
                // The ids are sorted so that MultipleExclusive can compare them with sorted
                // component ids, for example selection {7, 3} gives [3, 7].
                int[] moleculeIds = SelectedMolecules.Select(molecule => molecule.Id).Sort().ToArray();

                // Single mode sends the ids in the first argument and the other modes in the
                // second, with null in the unused slot. With no insurance group selected, the ?.
                // chain yields null, which Convert.ToInt32 turns into 0.
                return new GalsavanProductPackageCollection(Singletons.Session.DataServiceClient.GetPackagesByMolecule
                (
                    parameter == MoleculeSearchMode.Single ? moleculeIds : null,
                    parameter != MoleculeSearchMode.Single ? moleculeIds : null,
                    Convert.ToInt32(Singletons.ViewModels.MainWindow.PatientModel.SelectedInsuranceCompanyGroup?.InsuranceCompanies?.First().Iknr),
                    Config.ViewState.CurrentUiConfig.SearchShowSamplePackages
                ).Where
                (
                    package =>
                    {
                        // Gathers the elements of type MoleculeComponent from all items of the
                        // package, so an element listed in two items counts twice.
                        var activeComponents = package.Items.SelectMany(item => item.CompositionElements).Where(compositionElement => compositionElement.Type == GalsavanMoleculeType.MoleculeComponent);
                        switch (parameter)
                        {
                            case MoleculeSearchMode.Single:
                                // Keeps packages with exactly one active component, without
                                // checking which molecule it is.
                                return activeComponents.Count() == 1;
                            case MoleculeSearchMode.MultipleExclusive:
                                // Requires the sorted component ids to equal the selection
                                // exactly. With [3, 7] selected, components 7 and 3 pass, while 3,
                                // 7, 9 or 3, 3, 7 fail.
                                return activeComponents.Select(compositionElement => compositionElement.MoleculeID).Sort().SequenceEqual(moleculeIds);
                            case MoleculeSearchMode.MultipleInclusive:
                                // Requires every selected id plus at least one further component.
                                // With [3, 7] selected, components 3, 7, 9 pass, but 3 and 7 alone
                                // fail.
                                return activeComponents.Count() > moleculeIds.Length && moleculeIds.All(molecule => activeComponents.Any(compositionElement => compositionElement.MoleculeID == molecule));
                            default:
                                // An unknown mode throws inside the background work, so the
                                // continuation below does not run.
                                throw new InvalidEnumArgumentException();
                        }
                    }
                ));
            }).BusyIndicator(View).Run((packages) =>
            {
                // Details receive the mode, a new collection built from the current selection, and
                // the filtered packages before the title is chosen.
                Singletons.ViewModels.ContentMoleculeDetails.SearchMode = parameter;
                Singletons.ViewModels.ContentMoleculeDetails.Molecules = new GalsavanMoleculeCollection(SelectedMolecules);
                Singletons.ViewModels.ContentMoleculeDetails.Packages = packages;
                // The title reuses the hint text that the change handler built for this mode.
                switch (parameter)
                {
                    case MoleculeSearchMode.Single:
                        Singletons.ViewModels.ContentMoleculeDetails.Title = SearchModeSingleHint;
                        break;
                    case MoleculeSearchMode.MultipleExclusive:
                        Singletons.ViewModels.ContentMoleculeDetails.Title = SearchModeMultipleExclusiveHint;
                        break;
                    case MoleculeSearchMode.MultipleInclusive:
                        Singletons.ViewModels.ContentMoleculeDetails.Title = SearchModeMultipleInclusiveHint;
                        break;
                    default:
                        Singletons.ViewModels.ContentMoleculeDetails.Title = null;
                        break;
                }
                // The details are scrolled to the top and only then made visible, so the panel
                // opens with all its data already set.
                Singletons.ViewModels.ContentMoleculeDetails.ScrollToTop();
                Singletons.ViewModels.MainWindowContent.SelectedSearchOption.DetailsVisible = true;
            });
        }

        private void SelectedMolecules_CollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            // Runs on every add or remove and rebuilds all derived state from the full selection
            // instead of applying the change alone.
            HasSelectedMolecules = SelectedMolecules.Any();
            string[] moleculeNames = SelectedMolecules?.Select(molecule => molecule.Name).ToArray() ?? new string[0];
            // Becomes true once two or more molecules are chosen.
            CanSearchMultipleExclusive = moleculeNames.Length > 1;
            SearchModeSingleHint = $"Monopräparate mit {Wording.JoinStrings(", ", " oder ", moleculeNames)}";
            SearchModeMultipleExclusiveHint = $"Kombipräparate mit {Wording.JoinStrings(", ", " und ", moleculeNames)}";
            // The extra phrase is appended as a last name, so it is joined to the list of selected
            // names in the same way as a molecule name.
            SearchModeMultipleInclusiveHint = $"Kombipräparate mit {Wording.JoinStrings(", ", " und ", moleculeNames.Concat("anderen Wirkstoffen").ToArray())}";
        }

        #endregion Methods
    }
}
