/*
 * Keeps the house-list product packages and a filtered copy of them that matches the current
 * search text. Login, logout and business-unit changes reload the packages, but only while the
 * house-list search option is selected. A reload fetches the list asynchronously with a busy
 * indicator on the view, stores it, and then reapplies the filter. New search text is trimmed and
 * triggers a refilter only when it differs from the stored text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsavanData.DataService.Entities;
using ZalvoVel;
using ZalvoVel.Extensions;
using ValbeRia.Entities;

namespace Galsavan;
public sealed class ContentHouseListViewModel : ObnoNix.Models.ViewModelBase, IContentViewModel
{
   private GalsavanProductPackageCollection _Packages;
   private GalsavanProductPackageCollection _FilteredPackages;
   private string _SearchText;
   public ContentHouseList View => Singletons.Views.ContentHouseList;
   IContentView IContentViewModel.View => View;
   public GalsavanProductPackageCollection Packages { get => _Packages; set => Set(ref _Packages, value); }
   public GalsavanProductPackageCollection FilteredPackages { get => _FilteredPackages; set => Set(ref _FilteredPackages, value); }
   public string SearchText { get => _SearchText; set => Set(ref _SearchText, value); }

   public ContentHouseListViewModel()
   {
      Singletons.Session.Current.OnLogin += Session_OnLogin;
      Singletons.Session.Current.OnLogout += Session_OnLogout;
      Singletons.ViewModels.MainWindow.Login.SelectedBusinessUnitChanged += Login_SelectedBusinessUnitChanged;
   }

   private void Session_OnLogin(object sender, EventArgs e)
   {
      // All three event handlers share this guard, so events that arrive while another search
      // option is selected leave Packages unchanged.
      if (Singletons.ViewModels.MainWindowContent.SelectedSearchOption.Key == ContentSearchOptionKey.HouseList)
         UpdatePackages();
   }

   private void Session_OnLogout(object sender, EventArgs e)
   {
      if (Singletons.ViewModels.MainWindowContent.SelectedSearchOption.Key == ContentSearchOptionKey.HouseList)
         UpdatePackages();
   }

   private void Login_SelectedBusinessUnitChanged(object sender, EventArgs e)
   {
      if (Singletons.ViewModels.MainWindowContent.SelectedSearchOption.Key == ContentSearchOptionKey.HouseList)
         UpdatePackages();
   }

   public bool SetSearchText(string searchText)
   {
      // While the main content is busy, the text is neither stored nor filtered, but true is still
      // returned.
      if (Singletons.ViewModels.MainWindowContent.IsBusy)
         return true;
      searchText = searchText?.Trim();
      // The comparison is made after trimming, so "abc " arriving after "abc" causes no refilter.
      bool filter = searchText != SearchText;
      SearchText = searchText;
      if (filter)
         FilterPackages();
      return true;
   }

   public IEnumerable<SearchTag> GetSearchTags()
   {
      yield break;
   }

   public void RemoveSearchTag(SearchTag tag)
   {
   }

   public void UpdatePackages()
   {
      // This is null when no user is logged in or when the user has no house-list business unit.
      int? houseListBusinessUnitIdValue = Singletons.Session.Current.User?.HouseListBusinessUnitId;
      if (houseListBusinessUnitIdValue.HasValue)
      {
         int houseListBusinessUnitId = houseListBusinessUnitIdValue.GetValueOrDefault();
         Async.Create(() => Singletons.Session.DataServiceClient.GetPackagesHouseList(houseListBusinessUnitId, Singletons.Session.Current.User.SelectedBusinessUnit?.Bsnr, Singletons.Session.Current.User.Lanr1, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages))
            .BusyIndicator(View)
            .Run((packages) =>
            {
               // FilterPackages reads Packages, so it has to run after this assignment.
               Packages = packages;
               FilterPackages();
            });
      }
      else if (Config.App.IsEmergency && Singletons.Session.Current.User is null)
      {
         Async.Create(() => Singletons.Session.DataServiceClient.GetPackagesHouseList(Singletons.Session.DefaultBusinessUnit.Id, Singletons.Session.DefaultBusinessUnit?.Bsnr, null, Config.ViewState.CurrentUiConfig.SearchShowSamplePackages))
            .BusyIndicator(View)
            .Run((packages) =>
            {
               Packages = packages;
               FilterPackages();
            });
      }
      else
      {
         // FilteredPackages is rebuilt from the null Packages rather than left holding the
         // previous result.
         Packages = null;
         FilterPackages();
      }
   }

   private void FilterPackages()
   {
      // The text is split on spaces and empty entries are dropped, so "red  box" gives
      // ["red","box"]. A package matches only if its name contains every term, in any order; with
      // no terms, every package matches.
      string[] search = SearchText.IsNullOrEmpty() ? [] : SearchText.Split([' '], StringSplitOptions.RemoveEmptyEntries);
      FilteredPackages = new GalsavanProductPackageCollection(Packages?.Where(package => search.None() || search.All(s => package.Name.Contains(s, SpecialStringComparisons.Any))));
   }
}
