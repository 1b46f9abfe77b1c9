/*
 * Supplies four sealed DialogControl types (a combo box, a password box, a check box and a
 * validation message), each keeping its state in a private backing field written through the base
 * class's Set helper. Constructors chain so that each overload adds one argument to the shorter
 * one, and Margin is applied last. Each type also exposes a hidden DebuggerDisplay string, built
 * by CSharp.DebuggerDisplay, that the debugger shows in place of the object.
 */
using System;
using System.Collections;
using System.Drawing.Design;
using System.Diagnostics;
using System.Windows.Forms;
using ZalvoVel;
using System.Collections.Generic;
using ZalvoVel.UI;
using System.Windows;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using System.Windows.Threading;

using ZalvoVel.UI.Extended;
using ZalvoVel.Text;
using System.Linq;
using Binding = System.Windows.Data.Binding;
using Thickness = System.Windows.Thickness;

namespace Galsavan
{
	#region Class DialogComboBox

	/// <summary>
	/// Holds a dictionary of choices and a separate SelectedItem; nothing here checks that the
	/// selection is one of the Items.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogComboBox : DialogControl
	{
		#region Properties                

		private System.Collections.IDictionary _Items;
		public System.Collections.IDictionary Items
		{
			get
			{
				return _Items;
			}
			set
			{
				Set(ref _Items, value);
			}
		}
		private object _SelectedItem;
		public object SelectedItem
		{
			get
			{
				return _SelectedItem;
			}
			set
			{
				Set(ref _SelectedItem, value);
			}
		}

		#endregion

		#region Constructors

		public DialogComboBox() { }
		public DialogComboBox(System.Collections.IDictionary items) : this()
		{
			Items = items;
		}
		/// <summary>
		/// Delegates to the shorter overload, so Items is assigned before SelectedItem.
		/// </summary>
		public DialogComboBox(System.Collections.IDictionary items, object selectedItem) : this(items)
		{
			SelectedItem = selectedItem;
		}
		public DialogComboBox(System.Collections.IDictionary items, object selectedItem, Thickness margin)
			: this(items, selectedItem)
		{
			Margin = margin;
		}


		#endregion

		#region Debug

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay
		{
			get
			{
				// Shows only the entry count, so Items has to be set whenever the debugger
				// evaluates this.
				return CSharp.DebuggerDisplay<DialogComboBox>("Items: {0}", Items.Count);
			}
		}
		#endregion
	}

	#endregion

	#region Class DialogPasswordBox

	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogPasswordBox : DialogControl
	{
		#region Properties

		private string _Watermark;
		public string Watermark
		{
			get
			{
				return _Watermark;
			}
			set
			{
				Set(ref _Watermark, value);
			}
		}

		/// <summary>
		/// Read-only and not backed by a field: it reads the current text from Element each time,
		/// which requires Element to be a RadPasswordBox, or the cast throws.
		/// </summary>
		public string Password
		{
			get
			{
				return ((RadPasswordBox)Element).Password;
			}
		}

		#endregion

		#region Constructors

		public DialogPasswordBox() { }
		public DialogPasswordBox(string watermark) : this()
		{
			Watermark = watermark;
		}
		public DialogPasswordBox(string watermark, Thickness margin) : this(watermark)
		{
			Margin = margin;
		}

		#endregion

		#region Debug

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay
		{
			get
			{
				return CSharp.DebuggerDisplay<DialogPasswordBox>("Password = {0}", new QuotedString(Password));
			}
		}

		#endregion
	}

	#endregion

	#region Class DialogCheckBox

	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogCheckBox : DialogControl
	{
		#region Events
        public event EventHandler CheckedChanged;

        #endregion

		#region Properties

		private string _Text;
		public string Text
		{
			get
			{
				return _Text;
			}
			set
			{
				Set(ref _Text, value);
			}
		}

		private bool _IsChecked;
		public bool IsChecked
		{
			get
			{
				return _IsChecked;
			}
			set
			{
				Set(ref _IsChecked, value);
                // Raised after every assignment, whether or not the value changed, because the
                // result of Set is not consulted; when the constructor assigns IsChecked, no
                // handler can be attached yet.
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
		}

		#endregion

		#region Constructors

		public DialogCheckBox() { }
		public DialogCheckBox(string text) : this()
		{
			Text = text;
		}
		public DialogCheckBox(string text, bool isChecked) : this(text)
		{
			IsChecked = isChecked;
		}
		public DialogCheckBox(string text, bool isChecked, Thickness margin)
			: this(text, isChecked)
		{
			Margin = margin;
		}

		#endregion

		#region Debug

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay
		{
			get
			{
				return CSharp.DebuggerDisplay<DialogCheckBox>("Text = {0}, IsChecked = {1}", new QuotedString(Text), IsChecked);
			}
		}

		#endregion
	}

	#endregion
	
	#region Class DialogValidationMessage

	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogValidationMessage : DialogControl
	{
		#region Properties

		private bool _IsValid;
		public bool IsValid
		{
			get
			{
				return _IsValid;
			}
			set
			{
				Set(ref _IsValid, value);
			}
		}

		private string _Message;
		public string Message
		{
			get
			{
				return _Message;
			}
			set
			{
				Set(ref _Message, value);
			}
		}

		#endregion

		#region Constructors

		/// <summary>
		/// There is no parameterless constructor, so a message is required, and a new message
		/// starts with IsValid set to true.
		/// </summary>
		public DialogValidationMessage(string message)
		{
			IsValid = true;
			Message = message;
		}
		public DialogValidationMessage(string message, Thickness margin) : this(message)
		{
			Margin = margin;
		}

		#endregion

		#region Debug

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay
		{
			get
			{
				return CSharp.DebuggerDisplay<DialogValidationMessage>("Message = {0}", new QuotedString(Message));
			}
		}

		#endregion
	}

	#endregion
}
