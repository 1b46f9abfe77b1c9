/*
 * Hosts a collapsible filter section whose checkbox list comes from Items, with a reset button and
 * two commands for the owner. Checkbox changes and the reset button both refresh CanReset and then
 * run ChangedCommand. Any change of IsExpanded runs ExpandedChangedCommand. While a reset is
 * clearing the items, the CanExecuteChangedCommand flag stops the checkbox handler from firing the
 * command. Collapsing is refused while the section has items and CanReset is true.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Telerik.Windows;
using ObnoNix.Controls;
using GalsavanData.DataService.Entities;
using ZalvoVel.UI;
using ValbeRia.Entities;

namespace Galsavan
{
	/// <summary>
	/// Interaktionslogik für FilterControl.xaml
	/// </summary>
	public partial class FilterControl : ControlBase
	{
		#region Properties

		#region Header

		public static readonly DependencyProperty HeaderProperty = DependencyPropertyEx.Register(nameof(Header));

		public string Header
		{
			get { return GetValue(() => Header); }
			set { SetValue(() => Header, value); }
		}

		#endregion

		#region Items

		public static readonly DependencyProperty ItemsProperty = DependencyPropertyEx.Register(nameof(Items), new PropertyMetadata(ItemsProperty_Changed));

		public GalsavanFilterValueCollection Items
		{
			get { return GetValue(() => Items); }
			set { SetValue(() => Items, value); }
		}

		#endregion

		#region IsExpanded

		public static readonly DependencyProperty IsExpandedProperty = DependencyPropertyEx.Register(nameof(IsExpanded), new PropertyMetadata(true, IsExpandedProperty_Changed));

		public bool IsExpanded
		{
			get { return GetValue(() => IsExpanded); }
			set { SetValue(() => IsExpanded, value); }
		}

		#endregion

		/// <summary>
		/// True unless Items exists and reports a CheckedState of false, so a null Items also gives
		/// true. Because it is computed, every change to Items or to a checkbox raises
		/// PropertyChanged for it by hand.
		/// </summary>
		public bool CanReset
		{
			get { return Items?.CheckedState != false; }
		}

		#region ChangedCommand

		public static readonly DependencyProperty ChangedCommandProperty = DependencyPropertyEx.Register(nameof(ChangedCommand));

		public ICommand ChangedCommand
		{
			get { return GetValue(() => ChangedCommand); }
			set { SetValue(() => ChangedCommand, value); }
		}

		#endregion

		#region ExpandedChangedCommand

		public static readonly DependencyProperty ExpandedChangedCommandProperty = DependencyPropertyEx.Register(nameof(ExpandedChangedCommand));

		public ICommand ExpandedChangedCommand
		{
			get { return GetValue(() => ExpandedChangedCommand); }
			set { SetValue(() => ExpandedChangedCommand, value); }
		}

		#endregion

		#endregion

		#region Variables

		private bool CanExecuteChangedCommand;

		#endregion

		public FilterControl()
		{
			this.InitializeComponent();

			this.CanExecuteChangedCommand = true;
		}

		private void Expander_PreviewCollapsed(object sender, RadRoutedEventArgs e)
		{
			if (this.CanReset)
			{
				if (this.Items?.Any() == true)
				{
					// Marking the event handled cancels the collapse, so a section with checked
					// items stays open; an empty or null Items lets it collapse.
					e.Handled = true;
				}
			}
		}

		private void btnReset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// While false, CheckBox_CheckedChanged does nothing, so the owner gets a single
				// ChangedCommand call for the whole reset. The finally block restores the flag
				// even if a step throws.
				this.CanExecuteChangedCommand = false;

				this.Items.SetChecked(false);
				this.RaisePropertyChanged(nameof(CanReset));
				this.RaiseChangedCommand();
			}
			finally { this.CanExecuteChangedCommand = true; }
		}

		private void CheckBox_CheckedChanged(object sender, RoutedEventArgs e)
		{
			if (this.CanExecuteChangedCommand)
			{
				this.RaisePropertyChanged(nameof(CanReset));
				this.RaiseChangedCommand();
			}
		}

		private static void ItemsProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var self = (FilterControl)d;
			// CanReset reads Items, so replacing the collection must refresh it.
			self.RaisePropertyChanged(nameof(CanReset));
		}

		private static void IsExpandedProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var self = (FilterControl)d;
			self.RaiseExpandedChangedCommand();
		}

		private void RaiseChangedCommand()
		{
			// Runs only when a command is bound and CanExecute(null) returns true; both calls pass
			// null as the parameter.
			if (this.ChangedCommand?.CanExecute(null) == true)
			{
				this.ChangedCommand.Execute(null);
			}
		}

		private void RaiseExpandedChangedCommand()
		{
			if (this.ExpandedChangedCommand?.CanExecute(null) == true)
			{
				this.ExpandedChangedCommand.Execute(null);
			}
		}
	}
}
