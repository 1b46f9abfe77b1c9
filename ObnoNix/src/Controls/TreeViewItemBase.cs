using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ZalvoVel.UI.Data;

namespace ObnoNix.Controls
{
	/// <summary>
	/// A node of a tree view: the entity it shows (DataContext), its child nodes and whether it is
	/// expanded. It is a plain object, so a tree can be built off the UI thread. The implicit
	/// template in Themes/Generic.xaml shows it in a tree view and joins IsExpanded to its item.
	/// </summary>
	public class TreeViewItemBase : ObservableObject
	{
		private object _DataContext;
		public object DataContext
		{
			get { return _DataContext; }
			set { Set(ref _DataContext, value); }
		}

		private TreeViewItemBaseCollection _Items = new TreeViewItemBaseCollection();
		public TreeViewItemBaseCollection Items
		{
			get { return _Items; }
			set { Set(ref _Items, value); }
		}

		private bool _IsExpanded;
		public bool IsExpanded
		{
			get { return _IsExpanded; }
			set { Set(ref _IsExpanded, value); }
		}

		/// <summary>
		/// Set on an element of the node's template: once loaded, the enclosing TreeViewItem's
		/// IsExpanded is bound two-way to the node's IsExpanded.
		/// </summary>
		public static readonly DependencyProperty BindsContainerProperty = DependencyProperty.RegisterAttached("BindsContainer", typeof(bool), typeof(TreeViewItemBase), new PropertyMetadata(false, BindsContainer_Changed));

		public static bool GetBindsContainer(DependencyObject element)
		{
			return (bool)element.GetValue(BindsContainerProperty);
		}

		public static void SetBindsContainer(DependencyObject element, bool value)
		{
			element.SetValue(BindsContainerProperty, value);
		}

		private static void BindsContainer_Changed(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			if (sender is FrameworkElement element && (bool)e.NewValue)
			{
				element.Loaded += (s, args) =>
				{
					DependencyObject parent = VisualTreeHelper.GetParent(element);
					while (parent != null && !(parent is TreeViewItem))
					{
						parent = VisualTreeHelper.GetParent(parent);
					}
					if (parent is TreeViewItem container && element.DataContext is TreeViewItemBase node)
					{
						BindingOperations.SetBinding(container, TreeViewItem.IsExpandedProperty, new Binding(nameof(IsExpanded)) { Source = node, Mode = BindingMode.TwoWay });
					}
				};
			}
		}
	}

	public class TreeViewItemBaseCollection : ObservableCollection<TreeViewItemBase>
	{
	}
}
