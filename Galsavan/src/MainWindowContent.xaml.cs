using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ObnoNix.Controls;
using ValbeRia.Logging;

namespace Galsavan
{
    /// <summary>
    /// The search bar with its tabs, and the content of the selected tab (list or details).
    /// </summary>
    public partial class MainWindowContent : SubControlBase
    {
        public MainWindowContentViewModel ViewModel => Singletons.ViewModels.MainWindowContent;

        public MainWindowContent()
        {
            Log.Method(LogEntrySource.UI, () =>
            {
                try
                {
                    InitializeComponent();
                    // IsBusy and the options also change on worker threads.
                    ViewModel.PropertyChanged += (sender, e) => Dispatch(UpdateContent);
                    // Each option is subscribed on its own because DetailsVisible and IsVisible
                    // change on the option, not on the view model.
                    foreach (ContentSearchOption option in ViewModel.SearchOptions)
                    {
                        option.PropertyChanged += Option_PropertyChanged;
                    }
                    UpdateContent();
                }
                finally
                {
                    // This registration sits in finally, so the singleton points to this view even
                    // if InitializeComponent or UpdateContent throws.
                    Singletons.Views.MainWindowContent = this;
                }
            });
        }

        private void Option_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The search text is not shown here.
            if (e.PropertyName != nameof(ContentSearchOption.SearchText))
            {
                // This may come from a worker thread, so the update goes through the dispatcher.
                Dispatch(UpdateContent);
            }
        }

        /// <summary>
        /// Exactly one content control is visible for the selected key. ATC and ICD share the
        /// catalog controls. House list, HMV, IWW and Rote-Hand-Briefe have no details view, so
        /// DetailsVisible is ignored for them.
        /// </summary>
        private void UpdateContent()
        {
            ContentSearchOption option = ViewModel.SelectedSearchOption;
            ContentSearchOptionKey key = option.Key;
            bool details = option.DetailsVisible;
            bool catalog = key == ContentSearchOptionKey.Atc || key == ContentSearchOptionKey.Icd;
            Show(ctlProducts, key == ContentSearchOptionKey.Products && !details);
            Show(ctlProductDetails, key == ContentSearchOptionKey.Products && details);
            Show(ctlHouseList, key == ContentSearchOptionKey.HouseList);
            Show(ctlCatalog, catalog && !details);
            Show(ctlCatalogDetails, catalog && details);
            Show(ctlMolecules, key == ContentSearchOptionKey.Molecules && !details);
            Show(ctlMoleculeDetails, key == ContentSearchOptionKey.Molecules && details);
            Show(ctlHmv, key == ContentSearchOptionKey.Hmv);
            Show(ctlIww, key == ContentSearchOptionKey.Iww);
            Show(ctlRedHandLetters, key == ContentSearchOptionKey.RedHandLetters);
            Show(ctlDigas, key == ContentSearchOptionKey.Digas && !details);
            Show(ctlDigaDetails, key == ContentSearchOptionKey.Digas && details);
            // A tab without a view model gets a null list, which clears the shown tags.
            lstSearchTags.ItemsSource = option.ViewModel?.GetSearchTags()?.ToArray();
        }

        private static void Show(UIElement element, bool isVisible)
        {
            element.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // SearchCommand ignores its parameter; 0 is only a placeholder for it.
                ViewModel.SearchCommand.Execute(0);
            }
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.SearchCommand.Execute(0);
        }

        private void btnRemoveSearchTag_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the tag of its list item. The tag list is then rebuilt
            // at once from the view model.
            ViewModel.SelectedSearchOption.ViewModel?.RemoveSearchTag((SearchTag)((FrameworkElement)sender).DataContext);
            UpdateContent();
        }
    }
}
