/*
 * Code-behind for a pagination control that turns button presses into page moves on the
 * PaginationModel held in its Model dependency property. ButtonCommand comes from a factory passed
 * to RegisterCommand and sends its PaginationItemType argument to ButtonCommand_Execute, which
 * changes Model.CurrentPage.
 */
using Galsavan;
using System;
using System.Windows;
using System.Windows.Controls;
using ObnoNix.Controls;

using DependencyPropertyEx = ZalvoVel.UI.DependencyPropertyEx;
using Command = ZalvoVel.UI.Command;

namespace Galsavan
{
	public partial class PaginationControl : ControlBase
	{
		#region Dependency Properties

		public static readonly DependencyProperty ModelProperty = DependencyPropertyEx.Register("Model");

		#endregion

		#region Commands

		public ZalvoVel.UI.Command<PaginationItemType> ButtonCommand
		{
			get
			{
				return RegisterCommand(() => ButtonCommand, () =>
				{
					return new ZalvoVel.UI.Command<PaginationItemType>(ButtonCommand_Execute);
				});
			}
		}

		#endregion

		#region Properties

		public PaginationModel Model
		{
			get
			{
				return GetValue(() => Model);
			}
			set
			{
				SetValue(() => Model, value);
			}
		}

		#endregion

		#region Constructors

		public PaginationControl()
		{
			// Configure the user interface.
			InitializeComponent();
			
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Model must be set before a button fires. Back and Forward defer to the model's CanGoBack
		/// and CanGoForward, so single steps stay within whatever bounds the model reports.
		/// </summary>
		private void ButtonCommand_Execute(PaginationItemType parameter)
		{
			switch (parameter)
			{
				case PaginationItemType.FirstButton:
					{
						Model.CurrentPage = 0;
						break;
					}
				case PaginationItemType.LastButton:
					{
						// Clamps at zero so that an empty model (PageCount 0) lands on page 0
						// rather than -1; with PageCount 5 this gives page 4.
						Model.CurrentPage = Math.Max(Model.PageCount - 1, 0);
						break;
					}
				case PaginationItemType.BackButton:
					{
						if (Model.CanGoBack)
						{
							--Model.CurrentPage;
						}
						break;
					}
				case PaginationItemType.ForwardButton:
					{
						if (Model.CanGoForward)
						{
							++Model.CurrentPage;
						}
						break;
					}
				default:
					// Any other value, including an integer cast to PaginationItemType that names
					// no member, is rejected.
					throw new ArgumentException("'" + parameter + "' is not a valid parameter.");
			}
		}

		#endregion
	}
}
