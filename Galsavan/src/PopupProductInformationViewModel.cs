/*
 * Shows a product information document as HTML in an embedded browser control, with category
 * navigation, in-page text search and printing. Assigning Document renders its categories into an
 * HTML template and stores the result in Content; navigation relies on the heading ids written
 * there, search works on the control's current selection, and printing converts Content to a PDF.
 */
using mshtml;
using System;
using System.Linq;
using System.Text;
using ObnoNix;
using ObnoNix.Converters;
using ObnoNix.Models;
using ObnoNix.UI;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.IO;
using ZalvoVel.UI;
using ZalvoVel.UI.Extended;
using ZalvoVel.UI.Extensions;
using static ZalvoVel.CSharp;

namespace Galsavan
{
  public sealed class PopupProductInformationViewModel :
    ViewModelBase
  {
    public PopupProductInformation View
    {
      get;
      private set;
    }

    public Command<String> NavigateCommand
    {
      get { return this.RegisterCommand(() => this.NavigateCommand, () => new Command<String>(this.NavigateCommand_Execute)); }
    }

    public Command<String> SearchCommand
    {
      get { return this.RegisterCommand(() => this.SearchCommand, () => new Command<String>(this.SearchCommand_Execute)); }
    }

    public Command PrintCommand
    {
      get { return this.RegisterCommand(() => this.PrintCommand, () => new Command(this.PrintCommand_Execute)); }
    }

    private GalsavanDocumentType
      _DocumentType;
    public GalsavanDocumentType DocumentType
    {
      get { return this._DocumentType; }
      set { Set(ref this._DocumentType, value); }
    }

    private String
      _ProductName;
    public String ProductName
    {
      get { return this._ProductName; }
      set { Set(ref this._ProductName, value); }
    }

    private GalsavanDocument
      _Document;
    public GalsavanDocument Document
    {
      get { return this._Document; }
      set
      {
        Set(ref this._Document, value);

        if (this.Document is not null)
        {
          var contentBuilder = new StringBuilder();

          // Headings get ids navigationlink-0, navigationlink-1 and so on in category order;
          // NavigateCommand_Execute recomputes that index from the category name to scroll to the
          // heading.
          var navigationNumber = 0;

          foreach (var category in this.Document.Categories)
            contentBuilder
              .AppendLine("<h1 id=\"navigationlink-" + navigationNumber++ + "\">" + category.Name + "</h1>")
              .AppendLine(category.Content);

          // Fills three template placeholders: the header colour, the banner as an inline base64
          // PNG data URI, and the built category body.
          this.Content =
            Galsavan.Properties.TextResources.ProductInformation
              .Replace("{HEADERCOLOR}", GalsavanColors.MainColorD2.ToHtmlString())
              .Replace("{BANNER}", "data:image/png;base64," + Convert.ToBase64String(Galsavan.Properties.ImageResources.AboutBanner.ToArray(System.Drawing.Imaging.ImageFormat.Png)))
              .Replace("{BODY}", contentBuilder.ToString());

          var navigationConverter = new EntityConverter(EntityConverterMethod.ProductInformationCategoryTitle);

          // The number column gets width 35 only when at least one category yields a non-null
          // title from the converter; otherwise it collapses to zero, as it does when Document is
          // null.
          this.NavigationNumberColumnWidth = this.Document.Categories.Any(cat => navigationConverter.Convert(cat, false) is not null) ? 35 : 0;
        }
        else
        {
          this.Content = null;
          this.NavigationNumberColumnWidth = 0;
        }
      }
    }

    private String
      _Content;
    public String Content
    {
      get { return this._Content; }
      set { Set(ref this._Content, value); }
    }

    private Double
      _NavigationNumberColumnWidth;
    public Double NavigationNumberColumnWidth
    {
      get { return this._NavigationNumberColumnWidth; }
      set { Set(ref this._NavigationNumberColumnWidth, value); }
    }

    private String
      _SearchText;
    public String SearchText
    {
      get { return this._SearchText; }
      set
      {
        Set(ref this._SearchText, value);
        // Every change to the search text runs a fresh Find, so matching follows typing; empty or
        // whitespace text does nothing.
        this.SearchCommand.Execute("Find");
      }
    }

    public PopupProductInformationViewModel(PopupProductInformation view)
    {
      this.View = view;
    }

    private void NavigateCommand_Execute(String parameter)
    {
      var index = this.Document.Categories.IndexOf(category => category.Name == parameter);
      this.View.ctrlContent.InvokeScript("execScript", "document.getElementById('navigationlink-" + index + "').scrollIntoView();", "JavaScript");
    }

    private void SearchCommand_Execute(String parameter)
    {
      if (parameter == "Find" || parameter == "FindNext" || parameter == "FindPrevious")
      {
        var text = this.SearchText?.Trim();

        if (!text.IsNullOrWhiteSpace())
        {
          // The search starts from the current selection: Find and FindPrevious collapse it to its
          // start, FindNext to its end, so FindNext moves past the current match instead of
          // finding it again.
          var range = ((IHTMLDocument2)this.View.ctrlContent.Document).selection.createRange() as IHTMLTxtRange;

          if (parameter == "Find")
            range.collapse(true);
          else if (parameter == "FindNext")
            range.collapse(false);
          else if (parameter == "FindPrevious")
            range.collapse(true);
          else
            throw new ArgumentException();

          // A negative count makes findText search backwards; a hit is selected, which sets the
          // start point of the next search, and a miss beeps.
          if (range.findText(text, parameter == "FindPrevious" ? -1 : 1073741823, 0))
            range.select();
          else
            Desktop.Beep();
        }
      }
      else
        throw new ArgumentException("'" + parameter + "' is not a valid parameter.");
    }

    private void PrintCommand_Execute()
    {
      // The browser control stays hidden while the PDF is produced and is shown again in the
      // callback before the result is checked.
      this.View.ctrlContent.Hide();

      // Conversion runs through Async with a busy indicator over the view and a 50-unit margin on
      // every side; a null file is reported as a print error, any other file goes to the main
      // window for printing.
      Async.Create(() => Try(() => DocumentHelper.HtmlToPdf(this.Content, new System.Windows.Thickness(50)))).BusyIndicator(this.View).Run
      (
        pdfFile =>
        {
          this.View.ctrlContent.Show();

          if (pdfFile is null)
          {
            Dialog.Error("Beim Drucken ist ein Fehler aufgetreten.");
          }
          else
          {
            Singletons.ViewModels.MainWindow.PrintPdf(pdfFile);
          }
        }
      );
    }
  }
}
