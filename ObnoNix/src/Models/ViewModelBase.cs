/*
 * Base view model that logs its construction and offers string commands for binding: copy to the
 * clipboard, open a web link or open a mail link. Each getter hands RegisterCommand a factory for
 * its command.
 */
using System.Diagnostics;
using System.Windows;
using ZalvoVel.UI;
using ZalvoVel.UI.Data;
using ValbeRia.Logging;

namespace ObnoNix.Models
{
	public class ViewModelBase : ObservableObject
	{
		public Command NullCommand
		{
			// Does nothing when executed, for bindings that need some command.
			get { return RegisterCommand(() => NullCommand, () => new Command(() => { })); }
		}

		public Command<string> ClipboardCommand
		{
			get { return RegisterCommand(() => ClipboardCommand, () => new Command<string>(ClipboardCommand_Execute)); }
		}

		public Command<string> WebLinkCommand
		{
			get { return RegisterCommand(() => WebLinkCommand, () => new Command<string>(WebLinkCommand_Execute)); }
		}

		public Command<string> EmailLinkCommand
		{
			get { return RegisterCommand(() => EmailLinkCommand, () => new Command<string>(EmailLinkCommand_Execute)); }
		}

		public Command<string> EmailCustomLinkCommand
		{
			get { return RegisterCommand(() => EmailCustomLinkCommand, () => new Command<string>(EmailCustomLinkCommand_Execute)); }
		}


		public ViewModelBase()
		{
			Log.Write(LogEntrySeverity.Debug, LogEntrySource.Gui, LogEntryType.Constructor, GetType().Name);
		}


		private void ClipboardCommand_Execute(string parameter)
		{
			Clipboard.SetDataObject(parameter);
		}

		private void WebLinkCommand_Execute(string parameter)
		{
			Process.Start(parameter.Contains("://") ? parameter : "http://" + parameter);
		}

		private void EmailLinkCommand_Execute(string parameter)
		{
			Process.Start("mailto:" + parameter);
		}

		private void EmailCustomLinkCommand_Execute(string parameter)
		{
			// The parameter becomes the domain label between a fixed mailbox and a fixed top-level
			// domain.
			Process.Start($"mailto:support@{parameter}.de");
		}
	}
}
