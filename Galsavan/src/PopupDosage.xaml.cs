/*
 * Lets the user edit one Dosage in a popup, either as a dose schema over four slots, as free text
 * or as one of the modes without content, plus an optional note. The Dosage passed to the
 * constructor is loaded into the view model, the matching radio button is checked, and focus is
 * queued on the dispatcher. The radio and checkbox handlers keep the view model's Mode and
 * IsTemplateMode in step and call UpdateIsEnabled. Template rows can be reordered by drag and
 * drop: PreviewMouseDown selects a row, MouseDown starts the drag, DragOver places the marker and
 * Drop calls ReorderItem. OnSave validates the active sections and only then builds Dosage, raises
 * Saved and closes.
 */
namespace Galsavan
{
	using Telerik.Windows.Controls;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Media.Animation;
	using GalsavanData.DataService.Entities;
	using GalsavanData.Data;
	using System.Windows.Threading;
	using ZalvoVel.UI;
	using ZalvoVel.UI.Extensions;
	using ZalvoVel.Extensions;

	public partial class PopupDosage : EditPopupBase
	{
		/// <summary>
		/// Decimal separator used both by the key handler and by the paste handler, so typed and
		/// pasted values share one format.
		/// </summary>
		private readonly string NumberDecimalSeparator = ",";
		private ItemsControl ItemsGrid;
		/// <summary>
		/// Set by Row_PreviewMouseDown, together with SelectedItem.
		/// </summary>
		private Panel SelectedRow = null;
		/// <summary>
		/// Insertion marker shown during a drag. It is captured in DragVisual_Loaded and positioned
		/// in Row_DragOver.
		/// </summary>
		private Border DragVisual = null;
		/// <summary>
		/// Written by each Row_DragOver and read by Row_Drop, so the drop uses the half of the row
		/// the pointer was last over.
		/// </summary>
		private bool DropAbove = false;
		public PopupDosageViewModel ViewModel { get; private set; }
		public GalsavanDosageBlockEntry SelectedItem { get; private set; } = null;
		/// <summary>
		/// Stays null until OnSave passes validation, so callers should read it only after Saved is
		/// raised.
		/// </summary>
		public Dosage Dosage { get; private set; } = null;

		public PopupDosage() : base()
		{
			this.ViewModel = new PopupDosageViewModel(this);

			this.InitializeComponent();

			// PopupDosage_Closed detaches itself, so it runs at most once per instance.
			this.Closed += PopupDosage_Closed;
		}

		private void DragVisual_Loaded(object sender, RoutedEventArgs e)
		{
			this.DragVisual = (Border)sender;
		}

		private void PopupDosage_Closed(object sender, EventArgs e)
		{
			// Drops the references to visual elements captured for dragging and selection once the
			// popup is closed.
			this.ItemsGrid = null;
			this.SelectedRow = null;
			this.DragVisual = null;
			this.SelectedItem = null;
			this.Closed -= PopupDosage_Closed;

			this.RemovePastingHandler();
		}

		/// <summary>
		/// Passes hideNote as false, so the note panel stays visible.
		/// </summary>
		public PopupDosage(Dosage dosage, int textMaxLength, bool? isNarcotic)
			: this(dosage, textMaxLength, isNarcotic, false)
		{ }

		public PopupDosage(Dosage dosage, int textMaxLength, bool? isNarcotic, bool? hideNote)
			: this()
		{
			// Picks the label for the third mode: true gives the written-instructions text, false
			// gives the »Dj« text, and null gives the separate-document text.
			var radio_mode = isNarcotic.HasValue
				? isNarcotic.Value == true
					? "»gemäß schriftlicher Anweisung«"
					: "»Dj« (Dosierungsangaben ausgehändigt)"
				: "Dosierungsangaben ausgehändigt (als seperates Dokument)";

			this.ViewModel.IsNarcotic = isNarcotic.GetValueOrDefault();
			// Only an explicit true hides the note panel. Both null and false leave it visible.
			this.stpNotePanel.Visibility = hideNote.HasValue ? (hideNote.Value == true? Visibility.Collapsed : Visibility.Visible) : Visibility.Visible;
			this.ViewModel.DisplayRadioMode = radio_mode;
			this.ViewModel.Mode = dosage.Mode;
			this.ViewModel.Text = dosage.Text;
			this.ViewModel.Note = dosage.Note;
			this.ViewModel.IsNoteSelected = dosage.IsNoteSelected;
			this.ViewModel.MaxTextLength = textMaxLength;
			// The four slots are taken through Clone() rather than assigned directly. OnSave later
			// writes the view-model values into a new Dosage.
			this.ViewModel.Dosage1 = dosage.Dosage1.Clone();
			this.ViewModel.Dosage2 = dosage.Dosage2.Clone();
			this.ViewModel.Dosage3 = dosage.Dosage3.Clone();
			this.ViewModel.Dosage4 = dosage.Dosage4.Clone();

			// Each mode checks its radio button. The focus call is queued at Input priority so it
			// runs after the constructor has finished.
			if (this.ViewModel.Mode == DosageMode.Text)
			{
				this.ViewModel.IsTemplateMode = true;
				this.radModeText.IsChecked = true;
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.txtText.Focus();
					Keyboard.Focus(this.txtText);
				}));
			}
			else if (this.ViewModel.Mode == DosageMode.Schema)
			{
				this.ViewModel.IsTemplateMode = true;
				this.radModeSchema.IsChecked = true;
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.nupDosage1.Focus();
					Keyboard.Focus(this.nupDosage1);
				}));
			}
			else if (this.ViewModel.Mode == DosageMode.Default)
			{
				this.ViewModel.IsTemplateMode = false;
				this.radModeDefault.IsChecked = true;
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.radModeDefault.Focus();
				}));
			}
			else if (this.ViewModel.Mode == DosageMode.None)
			{
				this.ViewModel.IsTemplateMode = false;
				this.RadModeNone.IsChecked = true;
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.RadModeNone.Focus();
				}));
			}
			else if (this.ViewModel.Mode == DosageMode.NoneNotRequired)
			{
				this.ViewModel.IsTemplateMode = false;
				this.RadModeNoneNotRequired.IsChecked = true;
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.RadModeNoneNotRequired.Focus();
				}));
			}

			// This note focus is queued after the mode's focus at the same priority, so when both
			// apply, the note checkbox ends up focused.
			if (this.ViewModel.IsNoteSelected == true)
			{
				this.chkNote.IsChecked = true;
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.chkNote.Focus();
				}));
			}

			this.UpdateIsEnabled();
		}

		private void nupDosage_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// The numpad decimal key, comma and period all insert the comma separator, and only
			// once. For example, "1" plus a period becomes "1,", and a second press adds nothing.
			// Handled stops the raw character from being typed.
			if (e.Key == Key.Decimal || e.Key == Key.OemComma || e.Key == Key.OemPeriod)
			{
				TextBox tb = e.OriginalSource as TextBox;
				if (!tb.Text.Contains(this.NumberDecimalSeparator))
				{
					tb.Text += this.NumberDecimalSeparator;
					tb.CaretIndex = tb.Text.Length;
				}
				e.Handled = true;
			}
		}

		private void nupDosage_ValueChanged(object sender, RadRangeBaseValueChangedEventArgs e)
		{
			var nupDosage = sender as RadNumericUpDown;
			// A value of 0 is turned into null, so zero is shown as an empty slot.
			if (nupDosage != null && nupDosage.Value == 0d)
			{
				nupDosage.Value = null;
			}
			// A numeric value and a combo choice in the same slot exclude each other, so a
			// positive value clears that slot's combo.
			if (nupDosage != null && nupDosage.Value > 0d)
			{
				switch (nupDosage.Name)
				{
					case "nupDosage1":
						this.cmbDosage1.SelectedItem = null;
						break;
					case "nupDosage2":
						this.cmbDosage2.SelectedItem = null;
						break;
					case "nupDosage3":
						this.cmbDosage3.SelectedItem = null;
						break;
					case "nupDosage4":
						this.cmbDosage4.SelectedItem = null;
						break;
				}
			}
		}

		private void cmbDosage_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var cmbDosage = (RadComboBox)sender;
			// Mirror of nupDosage_ValueChanged: choosing a combo entry clears the numeric value of
			// the same slot.
			if (cmbDosage?.SelectedValue != null)
			{
				switch (cmbDosage.Name)
				{
					case "cmbDosage1":
						this.nupDosage1.Value = null;
						break;
					case "cmbDosage2":
						this.nupDosage2.Value = null;
						break;
					case "cmbDosage3":
						this.nupDosage3.Value = null;
						break;
					case "cmbDosage4":
						this.nupDosage4.Value = null;
						break;
				}
			}
		}

		private void RadModeDefault_Checked(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Mode = DosageMode.Default;
			this.ViewModel.IsTemplateMode = false;
			UpdateIsEnabled();
		}

		private void radModeSchema_Checked(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Mode = DosageMode.Schema;
			this.ViewModel.IsTemplateMode = true;
			// Leaving text mode removes any stale free-text validation message.
			this.ViewModel.PrintValidatorTextMessage = null;
			this.UpdateIsEnabled();

			if (this.radModeSchema.IsChecked.Value == true)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.nupDosage1.Focus();
					Keyboard.Focus(this.nupDosage1);
				}));
			}
		}

		private void RadModeText_Checked(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Mode = DosageMode.Text;
			this.ViewModel.IsTemplateMode = true;
			// Leaving schema mode removes any stale schema validation message.
			this.ViewModel.PrintValidatorSchemaMessage = null;
			this.UpdateIsEnabled();

			if (this.radModeText.IsChecked.Value == true)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.txtText.Focus();
					Keyboard.Focus(this.txtText);
				}));
			}
		}

		private void RadModeNone_Checked(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Mode = DosageMode.None;
			this.ViewModel.IsTemplateMode = false;
			this.UpdateIsEnabled();
		}

		private void RadModeNoneNotRequired_Checked(object sender, RoutedEventArgs e)
		{
			this.ViewModel.Mode = DosageMode.NoneNotRequired;
			this.ViewModel.IsTemplateMode = false;
			UpdateIsEnabled();
		}

		private void chkNote_Checked(object sender, RoutedEventArgs e)
		{
			this.ViewModel.PrintValidatorNoteMessage = null;
			this.UpdateIsEnabled();

			if (this.chkNote.IsChecked.Value == true)
			{
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					this.txtNote.Focus();
					Keyboard.Focus(this.txtNote);
					// Puts the caret after any existing note text.
					this.txtNote.CaretIndex = this.txtNote.Text.Length;
				}));
			}
		}

		private void chkNote_Unchecked(object sender, RoutedEventArgs e)
		{
			this.UpdateIsEnabled();
		}

		private void stp_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// A click anywhere in a slot panel switches to schema mode and focuses the first
			// numeric up-down found inside that panel.
			if (this.radModeSchema.IsChecked == false)
			{
				this.radModeSchema.IsChecked = true;
				var nupDosage = ((StackPanel)sender).FindChildByType<RadNumericUpDown>();
				this.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
				{
					nupDosage?.Focus();
					Keyboard.Focus(nupDosage);
				}));
			}
		}

		private void stpText_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (this.radModeText.IsChecked == false)
			{
				this.radModeText.IsChecked = true;
			}
		}

		private void stpNote_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (this.chkNote.IsChecked == false)
			{
				this.chkNote.IsChecked = true;
			}
		}

		/// <summary>
		/// Derives every input's enabled state from the current checks: free text only in text
		/// mode, the note only when its checkbox is checked, and all four numeric/combo pairs only
		/// in schema mode.
		/// </summary>
		private void UpdateIsEnabled()
		{
			this.txtText.IsEnabled = this.radModeText.IsChecked.Value == true;
			this.txtNote.IsEnabled = this.chkNote.IsChecked.Value == true;
			this.nupDosage1.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.cmbDosage1.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.nupDosage2.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.cmbDosage2.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.nupDosage3.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.cmbDosage3.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.nupDosage4.IsEnabled = this.radModeSchema.IsChecked.Value == true;
			this.cmbDosage4.IsEnabled = this.radModeSchema.IsChecked.Value == true;
		}

		/// <summary>
		/// Called from PopupDosage_Closed to detach the paste handler from the four numeric
		/// controls.
		/// </summary>
		private void RemovePastingHandler()
		{
			DataObject.RemovePastingHandler(nupDosage1, OnNumericUpDownPaste);
			DataObject.RemovePastingHandler(nupDosage2, OnNumericUpDownPaste);
			DataObject.RemovePastingHandler(nupDosage3, OnNumericUpDownPaste);
			DataObject.RemovePastingHandler(nupDosage4, OnNumericUpDownPaste);
		}

		private void OnNumericUpDownPaste(object sender, DataObjectPastingEventArgs e)
		{
			var nupDosage = sender as RadNumericUpDown;
			var text = e.DataObject.GetData(typeof(string)) as string;

			if (text != null)
			{
				text = text.Trim();
				double value;
				// The first TryParse must accept the trimmed text as it is. Any period is then
				// swapped for the comma separator and the text is parsed again before the value is
				// set.
				if (double.TryParse(text, out value))
				{
					if (text.Contains("."))
					{
						text = text.Replace(".", this.NumberDecimalSeparator);
					}

					if (double.TryParse(text, out value))
					{
						nupDosage.SetCurrentValue(RadRangeBase.ValueProperty, value);
						nupDosage.Focus();
						e.CancelCommand();
					}
				}
			}
			// The command is cancelled on every path, so the default paste never inserts text.
			// Only a successful parse changes the value.
			e.CancelCommand();
		}

		private void ctrlItems_Loaded(object sender, RoutedEventArgs e)
		{
			// The template list raises Loaded, and ItemsGrid holds it for the drag handlers.
			this.ItemsGrid = (ItemsControl)sender;
		}

		private void Row_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// DoDragDrop blocks until the drag ends, so the marker is visible exactly for the
			// duration of the drag.
			if (this.SelectedItem != null)
			{
				this.DragVisual.Show();
				DragDrop.DoDragDrop((DependencyObject)sender, this.SelectedItem, DragDropEffects.Move);
				this.DragVisual.Hide();
			}
		}

		private void Row_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			this.SelectedRow = (Panel)sender;
			// Row_PreviewMouseDown runs before Row_MouseDown, so SelectedItem is already set when
			// the drag starts. This loop resets the background of each row panel in every
			// container before the clicked row is highlighted.
			for (int i = 0; i < ItemsGrid.Items.Count; i++)
			{
				this.ItemsGrid.ItemContainerGenerator.ContainerFromIndex(i).FindChild<Panel>(UITreeType.Visual, child => true).FindChildren<Panel>(UITreeType.Visual, child => true).ForEach(r => { r.SetValue(BackgroundProperty, DependencyProperty.UnsetValue); });
			}
			this.SelectedRow.Background = new SolidColorBrush(ObnoNix.UI.GalsavanColors.Gray1);
			this.SelectedItem = UIContext.Find<GalsavanDosageBlockEntry>(this.SelectedRow);
		}

		private void Row_DragOver(object sender, DragEventArgs e)
		{
			var otherItem = (GalsavanDosageBlockEntry)e.Data.GetData(typeof(GalsavanDosageBlockEntry));
			var item = UIContext.Find<GalsavanDosageBlockEntry>(sender);
			// Rejects drags that carry no entry, or targets without one, by showing no drop
			// effect.
			if (otherItem == null || item == null)
			{
				e.Effects = DragDropEffects.None;
				e.Handled = true;
				return;
			}

			Panel row = (Panel)sender;

			// Converts the row's top-left corner into list coordinates. For example, a row at y=40
			// with height 30 and the pointer at y=20 inside it gives DropAbove false, so the
			// marker's top margin is 40+30=70.
			GeneralTransform container_transform = row.TransformToAncestor(ItemsGrid);
			Point p = new Point();
			p = container_transform.Transform(p);
			double container_y = p.Y;
			this.DropAbove = e.GetPosition(row).Y < row.ActualHeight / 2.0;
			this.DragVisual.Margin = new System.Windows.Thickness(0, container_y + (this.DropAbove ? 0 : row.ActualHeight), 0, 0);
		}

		private void Row_Drop(object sender, DragEventArgs e)
		{
			var otherItem = (GalsavanDosageBlockEntry)e.Data.GetData(typeof(GalsavanDosageBlockEntry));
			var item = UIContext.Find<GalsavanDosageBlockEntry>(sender);
			// Dropping a row onto itself does nothing. The dragged entry is passed as the first
			// argument of ReorderItem.
			if (otherItem != null && item != null && otherItem != item)
			{
				this.ReorderItem(otherItem, item, this.DropAbove);
			}
		}

		public void ReorderItem(GalsavanDosageBlockEntry item, GalsavanDosageBlockEntry otherItem, bool above)
		{
			// The moved entry is removed first, so the target index is taken from the shortened
			// list. For example, with [A,B,C] and A dropped below C, the list becomes [B,C],
			// IndexOf(C) is 1, insertion at 2 gives [B,C,A], and SaveConfig then stores the new
			// order.
			this.ViewModel.DosageModel.Items.Remove(item);
			this.ViewModel.DosageModel.Items.Insert(this.ViewModel.DosageModel.Items.IndexOf(otherItem) + (above ? 0 : 1), item);
			this.ViewModel.SaveConfig();
		}

		public void ScrollIntoView(GalsavanDosageBlockEntry item)
		{
			this.ScrollIntoView(this.lstDosages, item);
		}

		private void ScrollIntoView(ItemsControl control, GalsavanDosageBlockEntry item)
		{
			// Runs at Background priority so the containers exist. It finds the container of the
			// outer list's current item, then the inner ItemsControl inside it, and brings the
			// matching row into view. When no container is returned, the ?. skips the scroll.
			Action action = () =>
			{
				var ctl = ((FrameworkElement)control.ItemContainerGenerator.ContainerFromItem(control.Items.CurrentItem)).FindChildByType<ItemsControl>();
				var index = item != null ? this.IndexOfItem(ctl.Items, item) : -1;
				(ctl.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement)?.BringIntoView();
			};
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, action);
		}
		private int IndexOfItem(ItemCollection collection, GalsavanDosageBlockEntry item)
		{
			for (int i = 0; i < collection.Count; i++)
			{
				// Entries are matched by Name rather than by reference. The first match wins, and
				// -1 means no match.
				if ((collection[i] as GalsavanDosageBlockEntry).Name == item.Name) return i;
			}
			return -1;
		}

		protected override void OnSave()
		{
			// Clears all messages first, so only the checks below decide whether saving goes
			// ahead.
			this.ViewModel.PrintValidatorTextMessage = null;
			this.ViewModel.PrintValidatorNoteMessage = null;
			this.ViewModel.PrintValidatorSchemaMessage = null;

			// Schema mode needs at least one of the four slots to have a value.
			if (this.radModeSchema.IsChecked.GetValueOrDefault()
				&& !(this.ViewModel.Dosage1.HasValue || this.ViewModel.Dosage2.HasValue || this.ViewModel.Dosage3.HasValue || this.ViewModel.Dosage4.HasValue))
			{
				this.ViewModel.PrintValidatorSchemaMessage = "Bitte geben Sie ein Dosierungsschema ein";
			}

			if (this.radModeText.IsChecked.GetValueOrDefault())
			{
				if (!DataValidation.Mandatory(this.txtText.Text?.Trim()))
				{
					this.ViewModel.PrintValidatorTextMessage = "Bitte geben Sie einen Freitext ein";
				}
			}

			if (chkNote.IsChecked.GetValueOrDefault())
			{
				if (!DataValidation.Mandatory(this.txtNote.Text?.Trim()))
				{
					this.ViewModel.PrintValidatorNoteMessage = "Bitte geben Sie ein Abgabehinweis ein";
				}
			}

			// Any set message blocks saving, and the popup stays open with Dosage unchanged.
			if (this.ViewModel.PrintValidatorTextMessage == null
				&& this.ViewModel.PrintValidatorSchemaMessage == null
				&& this.ViewModel.PrintValidatorNoteMessage == null
				)
			{
				this.Dosage = new Dosage(this.ViewModel.Mode)
				{
					Text = this.ViewModel.Text?.Trim(),
					IsNoteSelected = this.ViewModel.IsNoteSelected,
					Note = this.ViewModel.Note?.Trim(),
					Dosage1 = this.ViewModel.Dosage1,
					Dosage2 = this.ViewModel.Dosage2,
					Dosage3 = this.ViewModel.Dosage3,
					Dosage4 = this.ViewModel.Dosage4,
				};

				// Saved is raised before Close, with Dosage already set for listeners to read.
				// Text and Note have been trimmed.
				this.RaiseSaved();
				this.Close();
			}
		}
	}
}
