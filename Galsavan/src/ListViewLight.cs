/*
 * Provides a ListView with no border, whose items are unfocusable and keep black text with no
 * hover highlight, and whose column headers use a template taken from the application resources.
 * Mouse-wheel input is swallowed and re-raised as a MouseWheel event on the list itself. That
 * event skips the list's inner ScrollViewer and bubbles up to its ancestors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Galsavan
{
    public class ListViewLight : ListView
    {
        public ListViewLight()
        {
            BorderThickness = new Thickness(0);
            ItemContainerStyle = new Style();
            ItemContainerStyle.Setters.Add(new Setter(FocusableProperty, false));
            ItemContainerStyle.Setters.Add(new Setter(ForegroundProperty, Brushes.Black));

            var trigger = new Trigger() { Property = IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(BorderBrushProperty, Brushes.Transparent));
            trigger.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));

            ItemContainerStyle.Triggers.Add(trigger);

            var st = new Style();
            st.Setters.Add(new Setter(TemplateProperty, AppResources.Resource<ControlTemplate>("ListViewLightHeaderTemplate")));
            // Keyed by type, so this style applies to every GridViewColumnHeader inside the list.
            Resources.Add(typeof(GridViewColumnHeader), st);

            PreviewMouseWheel += ListViewLight_PreviewMouseWheel;
        }

        private void ListViewLight_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview event handled stops the list's own scrolling. The new event
            // starts at the list and bubbles outward.
            e.Handled = true;
            var parent = (ListView)sender;
            var forward = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            forward.RoutedEvent = MouseWheelEvent;
            parent.RaiseEvent(forward);
        }
    }
}
