/*
 * A dialog element for a clickable text link: its text, command and command parameter raise change
 * notifications through the base Set method. CloseDialogOnClick is a plain flag.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using ZalvoVel.Text;
using Galsavan;

namespace ZalvoVel.UI
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class DialogHyperlink : DialogControl
    {
        /// <summary>
        /// Wraps the text in QuotedString so that the debugger shows it inside quotes.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string DebuggerDisplay
            => CSharp.DebuggerDisplay<DialogHyperlink>("Text = {0}", new QuotedString(this.Text));

        private string _Text;

        public string Text
        {
            get => _Text;
            set => Set(ref _Text, value);
        }

        private ICommand _Command;

        public ICommand Command
        {
            get => _Command;
            set => Set(ref _Command, value);
        }

        private object _CommandParameter;

        public object CommandParameter
        {
            get => _CommandParameter;
            set => Set(ref _CommandParameter, value);
        }

        /// <summary>
        /// A plain auto-property that raises no change notification, unlike the others, so a later
        /// change does not reach bindings that have already read it.
        /// </summary>
        public bool CloseDialogOnClick
        {
            get;
            set;
        }

        public DialogHyperlink()
        {
        }

        public DialogHyperlink(
            string text
        )
            : this()
        {
            this.Text = text;
        }

        /// <summary>
        /// Each overload chains to the shorter one and then sets only the values it adds.
        /// </summary>
        public DialogHyperlink(
            string text,
            ICommand command,
            object commandParameter
        )
            : this(text)
        {
            this.Command = command;
            this.CommandParameter = commandParameter;
        }

        public DialogHyperlink(
            string text,
            ICommand command,
            object commandParameter,
            Thickness margin
        )
            : this(text, command, commandParameter)
        {
            this.Margin = margin;
        }
    }
}
