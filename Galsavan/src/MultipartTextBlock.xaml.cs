/*
 * Shows a caller-supplied sequence of inlines in the inner TextBlock and routes every Hyperlink
 * among them to LinkCommand. Inlines and LinkCommand share one change callback that rebuilds the
 * TextBlock's content from scratch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using ObnoNix.Controls;
using ZalvoVel.UI;

namespace Galsavan
{
	/// <summary>
	/// Interaktionslogik für MultipartTextBlock.xaml
	/// </summary>
	public partial class MultipartTextBlock : ControlBase
	{
		#region Constants

		private static readonly Regex TokenRegex = new Regex(@"<(.*)>(.*?)<\/\1>|<(.*?) *\/?>");

		#endregion

		#region Properties

		#region Inlines

		public static readonly DependencyProperty InlinesProperty = DependencyPropertyEx.Register(nameof(Inlines), new PropertyMetadata(DependencyProperty_Changed));

		public IEnumerable<Inline> Inlines
		{
			get { return GetValue(() => Inlines); }
			set { SetValue(() => Inlines, value); }
		}

		#endregion

		#region TextWrapping

		public static readonly DependencyProperty TextWrappingProperty = DependencyPropertyEx.Register(nameof(TextWrapping), new PropertyMetadata(TextWrapping.NoWrap));

		public TextWrapping TextWrapping
		{
			get { return GetValue(() => TextWrapping); }
			set { SetValue(() => TextWrapping, value); }
		}

		#endregion

		#region LinkCommand

		public static readonly DependencyProperty LinkCommandProperty = DependencyPropertyEx.Register(nameof(LinkCommand), new PropertyMetadata(DependencyProperty_Changed));

		public ICommand LinkCommand
		{
			get { return GetValue(() => LinkCommand); }
			set { SetValue(() => LinkCommand, value); }
		}

		#endregion

		#endregion

		public MultipartTextBlock()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Runs when either Inlines or LinkCommand changes, so a new command is applied by
		/// re-adding the same inlines.
		/// </summary>
		private static void DependencyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var self = (MultipartTextBlock)d;

			#region Release Event Handlers If Necessary

			foreach (var link in self.TextBlock.Inlines.OfType<Hyperlink>())
			{
				// Detaches the command from the hyperlinks being removed so they stop invoking it
				// once they leave the block.
				link.Command = null;
			}

			#endregion

			// Clearing first means the rebuild never adds an inline a second time when only
			// LinkCommand changed; a null Inlines leaves the block empty.
			self.TextBlock.Inlines.Clear();

			if (self.Inlines != null)
			{
				foreach (var link in self.Inlines.OfType<Hyperlink>())
				{
					link.Command = self.LinkCommand;
				}

				self.TextBlock.Inlines.AddRange(self.Inlines);
			}
		}
	}
}
