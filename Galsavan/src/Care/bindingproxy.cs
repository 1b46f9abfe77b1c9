using System.Windows;

namespace Galsavan.Care
{
    /// <summary>
    /// BindingProxy.
    /// </summary>
    public class BindingProxy : Freezable
    {
        /// <summary>
        /// Creates a new instance of the BindingProxy class.
        /// </summary>
        /// <returns>Freezable</returns>
        protected override Freezable CreateInstanceCore()
        {
            // A Freezable must create an instance of its own derived type here so that WPF can
            // clone and freeze it.
            return new BindingProxy();
        }

        /// <summary>
        /// Get or sets the data.
        /// </summary>
        public object Data
        {
            // Data is a dependency property, so it can be a binding target. Placed in resources as
            // a Freezable, the proxy can carry a binding into elements outside the visual tree.
            get { return (object)GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// DependencyProperty as the backing store for Data.
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
