/*
 * Gives an ImageButton subclass and a ContentPresenter subclass a CustomAutomationPeer, so UI
 * automation reads their AutomationId from the attached property. Each control builds its peer on
 * the first request, stores it in _peer and returns that same instance afterwards.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;


namespace Galsavan.Automation.Controls
{
    public class AutomationImageButton : ImageButton
    {
        private CustomAutomationPeer _peer;

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            if (_peer == null)
                _peer = new CustomAutomationPeer(this);

            return _peer;
        }
    }

    public class AutomationContentPresenter : ContentPresenter
    {
        private CustomAutomationPeer _peer;

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            if (_peer == null)
                _peer = new CustomAutomationPeer(this);

            return _peer;
        }
    }

}
