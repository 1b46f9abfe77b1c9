/*
 * Dialog controls as observable view-model objects whose properties are stored through Set.
 * DialogControl holds the shared state (margin, enabled, focus, bound element) and, once an
 * element is attached, forwards left mouse presses on the element's enclosing ContentPresenter as
 * MouseDown. DialogButton adds text, style, option flags and a click action.
 */
using Telerik.Windows.Controls;
using ZalvoVel;
using ZalvoVel.Text;
using ZalvoVel.UI.Data;
using ZalvoVel.UI.Extensions;
using ZalvoVel.UI.Extended;
using System;
using System.Diagnostics;
using System.Windows;

namespace Galsavan
{
#region ApplicationUI
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	public sealed class DialogButton : DialogControl
	{
		public DialogButton()
		{
		}
		public DialogButton(string text) : this()
		{
			Text = text;
		}
		public DialogButton(string text, GalsavanButtonStyle style) : this(text)
		{
			Style = style;
		}
		public DialogButton(string text, GalsavanButtonStyle style, DialogButtonOptions options) : this(text, style)
		{
			Options = options;
		}
		/// <summary>
		/// Each overload chains to the next shorter one, so text, style, options and action are
		/// assigned in that order.
		/// </summary>
		public DialogButton(string text, GalsavanButtonStyle style, DialogButtonOptions options, Action action) : this(text, style, options)
		{
			_ClickAction = action;
		}
		public string Text
		{
			get => _Text;
			set => Set(ref _Text, value);
		}
		public DialogButtonOptions Options
		{
			get => _Options;
			set
			{
				Set(ref _Options, value);
				// IsDefault and IsCancel have no setters and are computed from Options, so they
				// are announced here or bound views would keep stale values.
				RaisePropertyChanged(nameof(IsDefault));
				RaisePropertyChanged(nameof(IsCancel));
			}
		}
		public GalsavanButtonStyle Style
		{
			get => _Style;
			set => Set(ref _Style, value);
		}
		public Action ClickAction
		{
			get => _ClickAction;
			set => Set(ref _ClickAction, value);
		}
		/// <summary>
		/// For example, Options holding both IsDefault and IsCancel makes both properties true.
		/// </summary>
		public bool IsDefault => Options.HasFlag(DialogButtonOptions.IsDefault);
		public bool IsCancel => Options.HasFlag(DialogButtonOptions.IsCancel);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string DebuggerDisplay => CSharp.DebuggerDisplay<DialogButton>($"{nameof(Text)} = {{0}}", new QuotedString(Text));
		private Action _ClickAction;
		private string _Text;
		private DialogButtonOptions _Options;
		private GalsavanButtonStyle _Style;
	}
#endregion
#region ApplicationUI

	public abstract class DialogControl : ObservableObject
	{
		public DialogControl()
		{
			// Controls start enabled, since the bool field would otherwise default to false.
			IsEnabled = true;
		}
		public Thickness Margin
		{
			get => _Margin;
			set => Set(ref _Margin, value);
		}
		public bool IsEnabled
		{
			get => _IsEnabled;
			set => Set(ref _IsEnabled, value);
		}
		public bool IsFocused
		{
			get => _IsFocused;
			set => Set(ref _IsFocused, value);
		}
		public object Tag { get; set; }
		public object AutomationId { get; set; }
		public UIElement Element
		{
			get=> _Element;
			set
			{
				// Unhook from the old element's container first, because Container is read from
				// Element and can no longer be found after it is replaced.
				if(Element != null)
					Container.PreviewMouseLeftButtonDown -= Container_PreviewMouseLeftButtonDown;
				Set(ref _Element, value);
				if (Element != null)
					Container.PreviewMouseLeftButtonDown += Container_PreviewMouseLeftButtonDown;
			}
		}
		public UIElement Container => Element.FindParent<System.Windows.Controls.ContentPresenter>();
		public event EventHandler MouseDown;

		public void Focus()
		{
			// Focus has no effect on an element that is not focusable, so Focusable is set first.
			Element.Focusable = true;
			Element.Focus();
		}

		private void Container_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			MouseDown?.Invoke(this, EventArgs.Empty);
		}

		private bool _IsEnabled;
		private Thickness _Margin;
		private bool _IsFocused;
		private UIElement _Element;
	}
#endregion
}
