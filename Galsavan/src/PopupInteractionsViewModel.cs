/*
 * Drives a popup that shows interactions between products as a diagram or a list. Assigning
 * Interactions starts a chain: it derives the distinct products, whose setter refreshes ViewModes
 * and picks the first mode, whose setter clears all highlighting and fills InteractionDetails;
 * only then is the view told to redraw. Clicking a product highlights its interactions and partner
 * products and narrows the details to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoNix;
using ObnoNix.Models;
using GalsavanData.DataService;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using static ZalvoVel.CSharp;

namespace Galsavan
{
  public sealed class PopupInteractionsViewModel :
    ViewModelBase
  {
    public PopupInteractions View
    {
      get;
      private set;
    }

    public Command<InteractionProductItem> ProductCommand
    {
      get { return this.RegisterCommand(() => this.ProductCommand, () => new Command<InteractionProductItem>(this.ProductCommand_Execute)); }
    }

    public Command<String> InformationCommand
    {
      get { return this.RegisterCommand(() => this.InformationCommand, () => new Command<String>(this.InformationCommand_Execute)); }
    }

    private String
      _ViewMode;
    public String ViewMode
    {
      get { return this._ViewMode; }
      // Switching mode always drops any selection, so both modes start unhighlighted; the diagram
      // shows no details until a product is clicked, while the list shows every interaction.
      set
      {
        this.Set(ref this._ViewMode, value);

        this.Interactions.ForEach(interaction => interaction.IsSelected = interaction.IsTranslucent = false);
        this.Products.ForEach(product => product.IsSelected = product.IsSelectedMain = product.IsTranslucent = false);

        this.InteractionDetails = this.ViewMode == "Diagram" ? null : this.Interactions.ToArray();
      }
    }

    private GalsavanInteractionEx[]
      _Interactions;
    public GalsavanInteractionEx[] Interactions
    {
      get { return this._Interactions; }
      set
      {
        // The field is stored first because the product query and GetProductName_ByProductId read
        // this.Interactions; a null value makes SelectMany throw.
        this.Set(ref this._Interactions, value);

        // One item per product on either side of any interaction; pairs (A,B) and (B,C) yield the
        // three items A, B and C.
        this.Products =
          (
            from productId in this.Interactions.SelectMany(interaction => new[] { interaction.ProductId1, interaction.ProductId2 }).Distinct()
            select new InteractionProductItem(productId, this.GetProductName_ByProductId(productId))
          )
          .ToArray();

        // Runs only after Products and ViewMode have settled through the chain above.
        this.View.UpdateInteractions();
      }
    }

    private InteractionProductItem[]
      _Products;
    public InteractionProductItem[] Products
    {
      get { return this._Products; }
      set
      {
        this.Set(ref this._Products, value);

        // ViewModes is computed from Products and has no backing field, so its change is raised by
        // hand before its first key is read.
        this.RaisePropertyChanged(nameof(this.ViewModes));
        this.ViewMode = this.ViewModes.First().Key;
      }
    }

    private GalsavanInteractionEx[]
      _InteractionDetails;
    public GalsavanInteractionEx[] InteractionDetails
    {
      get { return this._InteractionDetails; }
      set
      {
        this.Set(ref this._InteractionDetails, value);
      }
    }

    public Dictionary<String, Tuple<String, String>> ViewModes
    {
      // Built anew on each read: the diagram entry exists only for ten or fewer products and comes
      // first, so it becomes the default; eleven or more products leave only the list.
      get
      {
        // Stays null until Products is first assigned.
        if (this.Products == null)
          return null;

        var viewModes = new Dictionary<String, Tuple<String, String>>();

        if (this.Products.Length <= 10)
          viewModes.Add("Diagram", Tuple.Create("ViewModeGrid", "Diagramm"));

        viewModes.Add("List", Tuple.Create("ViewModeList", "Liste"));

        return viewModes;
      }
    }

    public PopupInteractionsViewModel(PopupInteractions view)
    {
      this.View = view;
    }

    private void InformationCommand_Execute(String parameter)
    {
      // Any parameter other than the two known keys throws ArgumentException.
      switch (parameter)
      {
        case "Disclaimer":
          Dialog.Information
          (
            "Haftungsausschluss",
            App.ProductName + " - Wirkstoffinteraktionsdaten der Dosing GmbH\r\n" +
            "\r\n" +
            "Vidal MMI Germany GmbH" +
            " verwendet Wirkstoffinteraktionsdaten der Dosing GmbH / Universitätsklinikum" +
            " Heidelberg (Innere Medizin IX – Abteilung für Klinische Pharmakologie und Pharmakoepidemiologie)." +
            " Dosing GmbH hat die gelieferten Daten nach bestem Wissen und Gewissen bearbeitet," +
            " übernimmt jedoch keine Gewähr für die Richtigkeit und Vollständigkeit der überlassenen Daten." +
            " Ansprüche jedweder Art für die Übermittlung unrichtiger und/oder" +
            " unvollständiger Daten sind ausgeschlossen, soweit solche Mängel" +
            " nicht auf Vorsatz oder grober Fahrlässigkeit beruhen.\r\n" +
            "Dieser Haftungsausschluss gilt ferner nicht für fahrlässiges Verhalten," +
            " das zu Schäden an Leib, Leben oder Gesundheit führt."
          );
          break;
        case "Amts":
          var amtsService = Singletons.Session.DataServiceClient;

          // Success is reported through the return value: seven name/value pairs are then shown as
          // heading and value, otherwise a warning asks to retry later. A missing user passes a
          // null session id.
          if (amtsService.GetAmtsMetadata(Singletons.Session.Current.User?.EffectiveMedicSessionId, out var amtsName, out var amtsValue, out var amtsMedProdutCategoryInfo, out var amtsReferenceLibraryInfo, out var amtsClassification, out var amtsClassificationRule, out var amtsClassificationScope))
          {
            Dialog.InformationWithCeImage
            (
              "MMI-AMTS-Service - Medizinprodukt",
              "Der MMI-AMTS-Service ist ein Medizinprodukt der Klasse IIa nach der Verordnung (EU) 2017/745 (MDR).\r\nHersteller des Medizinproduktes ist die Vidal MMI Germany GmbH.\r\n" + $"\r\n{amtsName.Name}:\r\n{amtsName.Value}\r\n" + $"\r\n{amtsReferenceLibraryInfo.Name}:\r\n{amtsReferenceLibraryInfo.Value}\r\n" + $"\r\n{amtsValue.Name}:\r\n{amtsValue.Value}\r\n" + $"\r\n{amtsMedProdutCategoryInfo.Name}:\r\n{amtsMedProdutCategoryInfo.Value}\r\n" + $"\r\n{amtsClassification.Name}:\r\n{amtsClassification.Value}\r\n" + $"\r\n{amtsClassificationRule.Name}:\r\n{amtsClassificationRule.Value}\r\n" + $"\r\n{amtsClassificationScope.Name}:\r\n{amtsClassificationScope.Value}"
            );
          }
          else
          {
            Dialog.Warning("MMI-AMTS-Service - Medizinprodukt", "MMI-AMTS-Service Informationen können aktuell nicht angezeigt werden, bitte versuchen Sie es später.");
          }
          break;
        default:
          throw new ArgumentException($"'{parameter}' is not a valid parameter.");
      }
    }

    private void ProductCommand_Execute(InteractionProductItem parameter)
    {
      // Example with pairs (A,B) and (B,C): clicking A selects (A,B) and makes (B,C) translucent.
      foreach (var interaction in this.Interactions)
      {
        interaction.IsSelected = interaction.HasProductId(parameter.ProductId);
        interaction.IsTranslucent = !interaction.IsSelected;
      }

      // A product is selected when it shares an interaction with the clicked one, the clicked one
      // included; here A and B are selected, C turns translucent, and only A is main.
      foreach (var product in this.Products)
      {
        product.IsSelected = this.Interactions.Where(interaction => interaction.HasProductId(parameter.ProductId)).Any(interaction => interaction.HasProductId(product.ProductId));
        product.IsSelectedMain = product == parameter;
        product.IsTranslucent = !product.IsSelected;
      }

      // The details narrow to interactions involving the clicked product, here only (A,B), and the
      // view scrolls back to its top.
      this.InteractionDetails = this.Interactions.Where(interaction => parameter.ProductId.EqualsAny(interaction.ProductId1, interaction.ProductId2)).ToArray();

      this.View.ScrollToTop();
    }

    /// <summary>
    /// Searches the first side of all interactions before the second; ids taken from Interactions
    /// always match, so the exception needs an id absent from them.
    /// </summary>
    private String GetProductName_ByProductId(Int32 productId)
    {
      var interaction1 = this.Interactions.FirstOrDefault(interaction => interaction.ProductId1 == productId);
      if (interaction1 != null)
        return interaction1.ProductName1;

      var interaction2 = this.Interactions.FirstOrDefault(interaction => interaction.ProductId2 == productId);
      if (interaction2 != null)
        return interaction2.ProductName2;

      throw new InvalidOperationException("Product name not found.");
    }
  }
}
