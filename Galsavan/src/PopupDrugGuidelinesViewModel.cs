using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ObnoNix;
using ObnoNix.Models;
using GalsavanData.DataService.Entities;
using ValbeRia.Logging;

namespace Galsavan
{
    public class PopupDrugGuidelinesViewModel : ViewModelBase
    {
        private GalsavanDrugGuidelineCollection _DrugGuidelines;

        public PopupDrugGuidelinesViewModel(PopupDrugGuidelines view)
        {
            View = view;

            LoadDrugGuidelines();
        }

        public PopupDrugGuidelines View { get; private set; }

        public GalsavanDrugGuidelineCollection DrugGuidelines { get { return _DrugGuidelines; } set { Set(ref _DrugGuidelines, value); } }

        private void LoadDrugGuidelines()
        {
            // Only anchors whose href is double-quoted and whose link text contains no double
            // quote are picked up; other links in the index are ignored.
            Regex regexBetweenHrefTags = new Regex(@"<a href=\""[^\""]*\"">[^\""]*</a>");
            Regex regexInHrefTags = new Regex(@"(?<=href=\"")[^\""]+(?=\"">)");
            Regex regexBetweenInnerTags = new Regex(@"(?<=>)[^<]+(?=<\/a>)");
            string path = Storage.ApplicationRootDirectory("docs\\amr", "index.html");
            
            // A missing or unreadable index is logged and leaves DrugGuidelines null instead of
            // failing the popup.
            try
            {
                string fileContent = ReadEncodedHtmlFile(path);

                List<GalsavanDrugGuideline> drugGuidelines = new List<GalsavanDrugGuideline>();

                // Each matched anchor becomes one guideline, in file order, with the href as file
                // name and the link text as description.
                foreach (Match match in regexBetweenHrefTags.Matches(fileContent))
                {
                    // filename
                    string filename = regexInHrefTags.Match(match.Value)?.Value;

                    // description
                    string description = regexBetweenInnerTags.Match(match.Value)?.Value;

                    drugGuidelines.Add(new GalsavanDrugGuideline{ FileName = filename, Description = description });                  
                }
                DrugGuidelines = new GalsavanDrugGuidelineCollection(drugGuidelines);              
            }
            catch (Exception ex)
            {
                ValbeRia.Logging.Log.Write(LogEntrySeverity.CRITICAL, LogEntrySource.Unknown, LogEntryType.ERROR, "Could not read index.html for Drug-Guidelines");
                ValbeRia.Logging.Log.Exception(LogEntrySeverity.CRITICAL, LogEntrySource.Unknown, ex);
            }
        }

        /// <summary>
        /// Reads the whole file as Windows-1252 and returns it as a string.
        /// </summary>
        private string ReadEncodedHtmlFile(string filePath)
        {
            Encoding windows_1252_encoding = Encoding.GetEncoding(1252);
            Encoding utf8_encoding = Encoding.UTF8;

            byte[] fileBytes;
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                // The cast limits files to int.MaxValue bytes.
                int fileLength = (int)stream.Length;
                fileBytes = new byte[fileLength];
                int bytesRead;
                int totalBytesRead = 0;
                // Read may return fewer bytes than asked, so loop until it reports zero.
                while ((bytesRead = stream.Read(fileBytes, totalBytesRead, fileLength - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;
                }
            }

            // Converting to UTF-8 and decoding back gives the same text as decoding the
            // Windows-1252 bytes directly.
            byte[] utf8Bytes = Encoding.Convert(windows_1252_encoding, utf8_encoding, fileBytes);

            return Encoding.UTF8.GetString(utf8Bytes);
        }
    }
}
