/*
 * Base classes for the GUI's windows and user controls. WindowBase, SubControlBase and
 * RibbonWindowBase each write a Debug constructor entry to the GUI log. ControlBase and
 * UserControlBase log nothing, and ControlBase and SubControlBase both derive from
 * UserControlBase.
 */
using System.Diagnostics;
using System.Windows.Controls;
using ValbeRia.Logging;

namespace ObnoNix.Controls
{
	public class ControlBase : UserControlBase
	{
		public ControlBase()
		{

		}
	}




	public class WindowBase : ZalvoVel.UI.Controls.ObservableWindow
	{
		public WindowBase()
		{
			// GetType() returns the runtime type, so the log entry names the derived window, not
			// WindowBase.
			Log.Write(LogEntrySeverity.Debug, LogEntrySource.Gui, LogEntryType.Constructor, GetType().Name);
		}
	}




	public class SubControlBase : UserControlBase
	{
		public SubControlBase()
		{
			Log.Write(LogEntrySeverity.Debug, LogEntrySource.Gui, LogEntryType.Constructor, GetType().Name);
		}
	}




	public class UserControlBase : ZalvoVel.UI.Controls.ObservableUserControl
	{
		public UserControlBase()
		{
		}
	}




	public class RibbonWindowBase : ZalvoVel.UI.Extended.Controls.ObservableRibbonWindow
	{
		public RibbonWindowBase()
		{
			Log.Write(LogEntrySeverity.Debug, LogEntrySource.Gui, LogEntryType.Constructor, GetType().Name);
		}
	}
}
