/*
 * Renders a small HTML-like markup string from the Html property as formatted inlines of the
 * TextBlock part. A change to Html or TagWhitelist rebuilds the inlines. Tokenize splits the
 * markup with a regex into a tree of text, self-closing and paired-tag tokens. ParseTokens
 * flattens that tree into a document-order list where each text piece carries the names of every
 * tag enclosing it. The change handler then turns text into Runs (bold for strong or b, italic for
 * i, when whitelisted), turns a lone br into a LineBreak, and turns leading dashes into bullets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using ObnoNix.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace Galsavan
{
    /// <summary>
    /// Interaction logic for HtmlTextBlock.xaml
    /// </summary>
    public partial class HtmlTextBlock : ControlBase
    {
        /// <summary>
        /// The first alternative matches a paired tag: group 1 is the name, group 2 the lazily
        /// matched inner content, and \1 requires a closing tag with the same name. For
        /// "&lt;b&gt;x&lt;/b&gt;", group 1 is "b" and group 2 is "x". The second alternative
        /// matches a single tag such as "&lt;br/&gt;" or "&lt;br &gt;", with group 3 holding the
        /// name without trailing spaces or slash.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
                @"<(.*)>(.*?)<\/\1>|<(.*?) *\/?>");

        /// <summary>
        /// Any change re-renders through the shared change handler.
        /// </summary>
        public static readonly DependencyProperty HtmlProperty = DependencyPropertyEx.Register(
            nameof(Html), new PropertyMetadata(DependencyProperty_Changed));

        public string Html
        {
            get => GetValue(() => Html);
            set => SetValue(() => Html, value);
        }

        /// <summary>
        /// Defaults to NoWrap; it has no change callback, so changing it does not rebuild the
        /// inlines.
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty = DependencyPropertyEx.Register(
            nameof(TextWrapping), new PropertyMetadata(TextWrapping.NoWrap));

        public TextWrapping TextWrapping
        {
            get => GetValue(() => TextWrapping);
            set => SetValue(() => TextWrapping, value);
        }

        /// <summary>
        /// Holds a semicolon-separated list of tag names, compared case-insensitively. Null allows
        /// every tag, while an empty string allows none. It only gates strong, b and i, because br
        /// is rendered regardless.
        /// </summary>
        public static readonly DependencyProperty TagWhitelistProperty = DependencyPropertyEx.Register(
            nameof(TagWhitelist), new PropertyMetadata(DependencyProperty_Changed));

        public string TagWhitelist
        {
            get => GetValue(() => TagWhitelist);
            set => SetValue(() => TagWhitelist, value);
        }

        public HtmlTextBlock()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shared by Html and TagWhitelist, so each change of either property fully rebuilds the
        /// output from the current values of both.
        /// </summary>
        private static void DependencyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (HtmlTextBlock)d;

            bool IsTagAllowed(string tag) => control.TagWhitelist == null
                || control.TagWhitelist.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(whitelist => whitelist.Equals(tag, StringComparison.OrdinalIgnoreCase));

            // The inlines are cleared first so that a re-render replaces the old output instead of
            // appending to it.
            control.TextBlock.Inlines.Clear();
            foreach (var element in ParseTokens(Tokenize(control.Html ?? string.Empty)))
            {
                // A null Text marks a self-closing tag. Only one whose single tag is "br" produces
                // output, so a tag such as "<hr/>" is dropped. Tag names arrive lowercased, so
                // "<BR/>" also breaks the line.
                if (element.Text == null)
                {
                    if (element.Tags.Length == 1 && element.Tags[0] == "br")
                    {
                        control.TextBlock.Inlines.Add(new LineBreak());
                    }
                }
                else
                {
                    // "- " is tested before "-", so "- item" becomes "• item" rather than "•
                    // item".
                    if (element.Text.StartsWith("- "))
                    {
                        element.Text = "• " + element.Text.Substring(2); //"- " can not be converted to List even setting Markup.List
                    }
                    else if (element.Text.StartsWith("-"))
                    {
                        element.Text = "• " + element.Text.Substring(1); //"-" can not be converted to List even setting Markup.List
                    }

                    var run = new Run(element.Text);
                    // Tags holds every enclosing tag, so "<b><i>x</i></b>" gives a Run that is
                    // both bold and italic.
                    if (element.Tags.Contains("strong") && IsTagAllowed("strong"))
                    {
                        run.FontWeight = FontWeights.Bold;
                    }

                    if (element.Tags.Contains("b") && IsTagAllowed("b"))
                    {
                        run.FontWeight = FontWeights.Bold;
                    }

                    if (element.Tags.Contains("i") && IsTagAllowed("i"))
                    {
                        run.FontStyle = FontStyles.Italic;
                    }

                    control.TextBlock.Inlines.Add(run);
                }
            }
        }

        /// <summary>
        /// Builds the token tree for one level; paired tags recurse on their inner content. For
        /// example, "a&lt;b&gt;c&lt;/b&gt;&lt;br/&gt;" gives a text token "a", a paired "b" token
        /// whose children are a single text token "c", and a self-closing "br" token. Empty input
        /// returns an empty array.
        /// </summary>
        private static HtmlToken[] Tokenize(string text)
        {
            MatchCollection matches = TokenRegex.Matches(text);

            var result = new List<HtmlToken>();
            // Marks the end of the last consumed match, so any text between matches becomes its
            // own token.
            int index = 0;
            foreach (Match match in matches)
            {
                // If the current match don't start the index, it means we
                // got a text token
                if (match.Index > index)
                    result.Add(
                        new HtmlToken()
                        {
                            InnerHtml = text.Substring(index, match.Index - index)
                        }
                    );

                // Check if the current match is a tag that doesn't need close
                // Or a full tag with something inside
                if (match.Groups[3].Value != "")
                {
                    result.Add(
                        new HtmlToken()
                        {
                            Element = match.Groups[3].Value,
                            IsSelfClosing = true
                        }
                    );
                }
                else
                {
                    // A paired token keeps no InnerHtml of its own; its text exists only in the
                    // nested Tokens.
                    result.Add(
                        new HtmlToken()
                        {
                            Element = match.Groups[1].Value,
                            // Recursively process the tokenization inside the current tag
                            Tokens = Tokenize(match.Groups[2].Value)
                        }
                    );
                }

                // Move the current index on the end of the current match
                index = match.Index + match.Length;
            }

            // If the final index is before the end of the final text, we got a trailing
            // text token
            if (index < text.Length)
                result.Add(
                    new HtmlToken()
                    {
                        InnerHtml = text.Substring(index)
                    }
                );

            return result.ToArray();
        }

        /// <summary>
        /// Walks the token tree depth-first, so elements come out in document order. Each text
        /// element gets the lowercase names of all enclosing paired tags, outermost first.
        /// </summary>
        private static HtmlElement[] ParseTokens(HtmlToken[] tokens)
        {
            List<HtmlElement> elements = new List<HtmlElement>();

            // The tags array belongs to the current depth. Descending creates a new array with the
            // tag name appended, so sibling subtrees never see each other's tags.
            void Parse(HtmlToken[] node, string[] tags)
            {
                foreach (var v in node)
                {
                    // A self-closing element carries only its own tag name and none of the
                    // enclosing ones.
                    if (v.IsSelfClosing)
                    {
                        // <br/>
                        elements.Add(new HtmlElement { Tags = new[] { v.Element.ToLower() } });
                    }
                    else if (v.InnerHtml != null)
                    {
                        // Non-tag parts
                        elements.Add(new HtmlElement { Tags = tags, Text = v.InnerHtml });
                    }

                    if (v.Tokens != null)
                        Parse(v.Tokens, (v.Element == null) ? tags : tags.Concat(v.Element.ToLower()).ToArray());
                }
            }

            Parse(tokens, new string[] { });
            return elements.ToArray();
        }

        /// <summary>
        /// Each token has one of three shapes: text (InnerHtml set), self-closing (Element set and
        /// IsSelfClosing true), or paired (Element and Tokens set).
        /// </summary>
        private sealed class HtmlToken
        {
            public string Element;
            public string InnerHtml;
            public HtmlToken[] Tokens;

            public bool IsSelfClosing;
        }

        /// <summary>
        /// Text is null only for self-closing tags, whose single name is in Tags.
        /// </summary>
        private sealed class HtmlElement
        {
            public string[] Tags;
            public string Text;
        }
    }
}
