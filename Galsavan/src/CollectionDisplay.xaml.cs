using System.Collections;
using System.Windows;
using ObnoNix.Controls;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;


namespace Galsavan
{
    /// <summary>
    /// Interaction logic for CollectionDisplay.xaml
    /// </summary>
    public partial class CollectionDisplay : ControlBase
    {
		#region Свойства


		/// <summary>
		/// Текст исходного сообщения
		/// </summary>
		public string Text
		{
			// Format string with the count as argument {0}, formatted with the invariant culture.
			// For example, "Found {0}" with a count of 3 gives "Found 3". A null Text shows
			// nothing when the count is positive.
			get => GetValue<string>(() => Text);
			set => SetValue(() => Text, value);
		}


		/// <summary>
		/// Текст, отображаемый, если коллекция пуста
		/// </summary>
		public string EmptyText
		{
			get => GetValue<string>(() => EmptyText);
			set => SetValue(() => EmptyText, value);
		}


		/// <summary>
		/// Коллекция
		/// </summary>
		public ICollection Collection
		{
			// Only the count is read, and only when the property itself changes. Adding items to
			// the same collection does not refresh the text.
			get => GetValue<ICollection>(() => Collection);
			set => SetValue(() => Collection, value);
		}


		/// <summary>
		/// Фактическое количество элементов в коллекции (если задано – то оно, иначе, количество элементов в .Collection)
		/// </summary>
		public int? ActualCount
        {
            // Null means "use Collection.Count". An explicit 0 overrides a non-empty collection
            // and selects EmptyText.
            get => GetValue<int?>(() => ActualCount);
            set => SetValue(() => ActualCount, value);
        }


        /// <summary>
        /// Текст для отображения
        /// </summary>
        public string TextContent => DisplayCount == 0 
            ? EmptyText
            : Text?.FormatInvariant(DisplayCount);


        /// <summary>
        /// Количество элементов к отображению
        /// </summary>
        private int DisplayCount => ActualCount ?? (Collection?.Count ?? 0);


        #endregion


        #region Конструктор


        public CollectionDisplay() : base()
        {
            InitializeComponent();
        }


        #endregion


        #region Методы


        /// <summary>
        /// Обновить зависимые свойства
        /// </summary>
        /// <param name="d">Источник</param>
        /// <param name="e">Свойство</param>
        private static void DependencyProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only CollectionDisplay registers this callback, so the cast holds.
            var instance = (CollectionDisplay)d;

            // TextContent is computed and not a dependency property, so the binding in the XAML
            // only refreshes through this notification. It must be raised on every change of the
            // four registered properties.
            instance.RaisePropertyChanged(nameof(TextContent));
            // Shown when something is counted, or when a fallback text exists even with a zero
            // count. With a count of 0 and EmptyText null or empty, the control hides itself
            // rather than show a blank line.
            instance.SetVisibility(instance.DisplayCount > 0 || !instance.EmptyText.IsNullOrEmpty());
        }


        #endregion


        #region Свойства


        /// <summary> 
        /// DependencyProperty для Text
        /// </summary> 
        public static readonly DependencyProperty TextProperty = DependencyPropertyEx.Register(nameof(Text), new PropertyMetadata(DependencyProperty_Changed));

        /// <summary> 
        /// DependencyProperty для EmptyText
        /// </summary> 
        public static readonly DependencyProperty EmptyTextProperty = DependencyPropertyEx.Register(nameof(EmptyText), new PropertyMetadata(DependencyProperty_Changed));


        /// <summary> 
        /// DependencyProperty для Collection
        /// </summary> 
        public static readonly DependencyProperty CollectionProperty = DependencyPropertyEx.Register(nameof(Collection), new PropertyMetadata(DependencyProperty_Changed));

        /// <summary> 
        /// DependencyProperty для ActualCount
        /// </summary> 
        public static readonly DependencyProperty ActualCountProperty = DependencyPropertyEx.Register(nameof(ActualCount), new PropertyMetadata(DependencyProperty_Changed));


        #endregion
    }
}
