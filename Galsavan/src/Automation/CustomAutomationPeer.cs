/*
 * An automation peer that takes its AutomationId straight from the owner's
 * AutomationProperties.AutomationId value; a value that isn't a string yields null.
 */
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace Galsavan.Automation
{
    public class CustomAutomationPeer : FrameworkElementAutomationPeer
    {
        public CustomAutomationPeer(System.Windows.FrameworkElement owner) : base(owner) { }
        protected override string GetAutomationIdCore()
        {
            return (this.Owner.GetValue(AutomationProperties.AutomationIdProperty) as string);
        }
    }
}
