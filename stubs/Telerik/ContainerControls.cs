// Stand-in for Telerik UI for WPF: busy indicator on ContentControl and the grid view on DataGrid.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// Shows its content and, while IsBusy, covers it with a waiting text and a running bar.
    /// </summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty =
            DependencyProperty.Register("IsBusy", typeof(bool), typeof(RadBusyIndicator), new PropertyMetadata(false));

        static RadBusyIndicator()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(typeof(RadBusyIndicator)));
            IsTabStopProperty.OverrideMetadata(typeof(RadBusyIndicator), new FrameworkPropertyMetadata(false));
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }
    }

    public class RadGridView : GridView.GridViewDataControl
    {
    }

    /// <summary>
    /// A column that shows each row through its CellTemplate.
    /// </summary>
    public class GridViewDataColumn : DataGridTemplateColumn
    {
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewDataControl : DataGrid
    {
        public void ScrollIndexIntoView(int index)
        {
            if (index >= 0 && index < Items.Count)
                ScrollIntoView(Items[index]);
        }
    }
}
