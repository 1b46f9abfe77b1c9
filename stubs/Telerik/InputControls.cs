// Stand-in for Telerik UI for WPF: text, password, number and date inputs on plain WPF controls
// (templates in Themes/Generic.xaml).
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// A TextBox that shows WatermarkContent while its text is empty.
    /// </summary>
    public class RadWatermarkTextBox : TextBox
    {
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register("WatermarkContent", typeof(object), typeof(RadWatermarkTextBox));

        static RadWatermarkTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadWatermarkTextBox), new FrameworkPropertyMetadata(typeof(RadWatermarkTextBox)));
        }

        public object WatermarkContent
        {
            get { return GetValue(WatermarkContentProperty); }
            set { SetValue(WatermarkContentProperty, value); }
        }
    }

    /// <summary>
    /// WPF's PasswordBox is sealed, so this control hosts one (PART_PasswordBox) and shows
    /// WatermarkContent (PART_Watermark) while no password is entered.
    /// </summary>
    [TemplatePart(Name = "PART_PasswordBox", Type = typeof(PasswordBox))]
    public class RadPasswordBox : Control
    {
        /// <summary>
        /// Unlike Telerik's RadPasswordBox, which derives from RadWatermarkTextBox, this stub is a
        /// plain Control that hosts a PasswordBox. It therefore has none of the TextBox members.
        /// </summary>
        public static readonly DependencyProperty WatermarkContentProperty =
            DependencyProperty.Register("WatermarkContent", typeof(object), typeof(RadPasswordBox));

        public static readonly RoutedEvent PasswordChangedEvent = PasswordBox.PasswordChangedEvent.AddOwner(typeof(RadPasswordBox));

        private PasswordBox _PasswordBox;
        private UIElement _Watermark;
        private string _Password = "";

        static RadPasswordBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadPasswordBox), new FrameworkPropertyMetadata(typeof(RadPasswordBox)));
            IsTabStopProperty.OverrideMetadata(typeof(RadPasswordBox), new FrameworkPropertyMetadata(false));
        }

        public object WatermarkContent
        {
            get { return GetValue(WatermarkContentProperty); }
            set { SetValue(WatermarkContentProperty, value); }
        }

        /// <summary>
        /// Kept here until the template is applied, then read from and written to the inner box.
        /// </summary>
        public string Password
        {
            get { return _PasswordBox != null ? _PasswordBox.Password : _Password; }
            set
            {
                _Password = value ?? "";
                if (_PasswordBox != null)
                    _PasswordBox.Password = _Password;
                UpdateWatermark();
            }
        }

        public event RoutedEventHandler PasswordChanged
        {
            add { AddHandler(PasswordChangedEvent, value); }
            remove { RemoveHandler(PasswordChangedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_PasswordBox != null)
                _PasswordBox.PasswordChanged -= PasswordBox_PasswordChanged;
            _PasswordBox = GetTemplateChild("PART_PasswordBox") as PasswordBox;
            _Watermark = GetTemplateChild("PART_Watermark") as UIElement;
            if (_PasswordBox != null)
            {
                _PasswordBox.Password = _Password;
                _PasswordBox.PasswordChanged += PasswordBox_PasswordChanged;
            }
            UpdateWatermark();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this && _PasswordBox != null)
                _PasswordBox.Focus();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _Password = _PasswordBox.Password;
            UpdateWatermark();
        }

        private void UpdateWatermark()
        {
            if (_Watermark != null)
                _Watermark.Visibility = Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public class RadRangeBaseValueChangedEventArgs : RadRoutedEventArgs
    {
        public RadRangeBaseValueChangedEventArgs(double? oldValue, double? newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public double? OldValue { get; }

        public double? NewValue { get; }
    }

    /// <summary>
    /// A nullable value kept between Minimum and Maximum; ValueChanged follows every change.
    /// </summary>
    public abstract class RadRangeBase : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double?), typeof(RadRangeBase),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, ValueProperty_Changed, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(double), typeof(RadRangeBase), new PropertyMetadata(double.MinValue, RangeProperty_Changed));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(RadRangeBase), new PropertyMetadata(double.MaxValue, RangeProperty_Changed));

        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register("SmallChange", typeof(double), typeof(RadRangeBase), new PropertyMetadata(1.0));

        public double? Value
        {
            get { return (double?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double Minimum
        {
            get { return (double)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double Maximum
        {
            get { return (double)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        public double SmallChange
        {
            get { return (double)GetValue(SmallChangeProperty); }
            set { SetValue(SmallChangeProperty, value); }
        }

        public event EventHandler<RadRangeBaseValueChangedEventArgs> ValueChanged;

        protected virtual void OnValueChanged(double? oldValue, double? newValue)
        {
            ValueChanged?.Invoke(this, new RadRangeBaseValueChangedEventArgs(oldValue, newValue));
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            RadRangeBase range = (RadRangeBase)d;
            if (value is double number)
                return Math.Min(Math.Max(number, range.Minimum), range.Maximum);
            return value;
        }

        private static void ValueProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RadRangeBase)d).OnValueChanged((double?)e.OldValue, (double?)e.NewValue);
        }

        private static void RangeProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }

    /// <summary>
    /// A text box for a number (PART_TextBox) with buttons to step it up and down; the text is
    /// taken over on Enter and when the box loses focus, an empty text gives null.
    /// </summary>
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_IncreaseButton", Type = typeof(ButtonBase))]
    [TemplatePart(Name = "PART_DecreaseButton", Type = typeof(ButtonBase))]
    public class RadNumericUpDown : RadRangeBase
    {
        public static readonly DependencyProperty IsIntegerProperty =
            DependencyProperty.Register("IsInteger", typeof(bool), typeof(RadNumericUpDown), new PropertyMetadata(false, FormatProperty_Changed));

        public static readonly DependencyProperty NumberDecimalDigitsProperty =
            DependencyProperty.Register("NumberDecimalDigits", typeof(int), typeof(RadNumericUpDown), new PropertyMetadata(-1, FormatProperty_Changed));

        private TextBox _TextBox;
        private string _ShownText = "";

        static RadNumericUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(RadNumericUpDown), new FrameworkPropertyMetadata(typeof(RadNumericUpDown)));
            IsTabStopProperty.OverrideMetadata(typeof(RadNumericUpDown), new FrameworkPropertyMetadata(false));
        }

        public bool IsInteger
        {
            get { return (bool)GetValue(IsIntegerProperty); }
            set { SetValue(IsIntegerProperty, value); }
        }

        /// <summary>
        /// Digits shown after the separator; -1 takes the current culture's number format.
        /// </summary>
        public int NumberDecimalDigits
        {
            get { return (int)GetValue(NumberDecimalDigitsProperty); }
            set { SetValue(NumberDecimalDigitsProperty, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_TextBox != null)
            {
                _TextBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
                _TextBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            }
            _TextBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (_TextBox != null)
            {
                _TextBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
                _TextBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            if (GetTemplateChild("PART_IncreaseButton") is ButtonBase increase)
                increase.Click += (sender, e) => Step(1);
            if (GetTemplateChild("PART_DecreaseButton") is ButtonBase decrease)
                decrease.Click += (sender, e) => Step(-1);
            ShowValue();
        }

        protected override void OnValueChanged(double? oldValue, double? newValue)
        {
            ShowValue();
            base.OnValueChanged(oldValue, newValue);
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this && _TextBox != null)
                _TextBox.Focus();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (IsKeyboardFocusWithin && !e.Handled)
            {
                Step(Math.Sign(e.Delta));
                e.Handled = true;
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                Commit();
            else if (e.Key == Key.Up)
                Step(1);
            else if (e.Key == Key.Down)
                Step(-1);
            else
                return;
            if (e.Key != Key.Enter)
                e.Handled = true;
        }

        private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            Commit();
        }

        private void Step(int direction)
        {
            Commit();
            SetCurrentValue(ValueProperty, Round((Value ?? 0) + direction * SmallChange));
        }

        /// <summary>
        /// Unchanged text keeps the value as it is, so a value with more digits than shown is not
        /// cut to the shown digits.
        /// </summary>
        private void Commit()
        {
            if (_TextBox == null || _TextBox.Text == _ShownText)
                return;
            string text = _TextBox.Text.Trim();
            if (text.Length == 0)
                SetCurrentValue(ValueProperty, null);
            else if (double.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out double number))
                SetCurrentValue(ValueProperty, Round(number));
            ShowValue();
        }

        private double Round(double number)
        {
            return IsInteger ? Math.Round(number) : number;
        }

        private void ShowValue()
        {
            if (_TextBox == null)
                return;
            int digits = IsInteger ? 0 : NumberDecimalDigits >= 0 ? NumberDecimalDigits : CultureInfo.CurrentCulture.NumberFormat.NumberDecimalDigits;
            _ShownText = Value.HasValue ? Value.Value.ToString("F" + digits, CultureInfo.CurrentCulture) : "";
            _TextBox.Text = _ShownText;
        }

        private static void FormatProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RadNumericUpDown)d).ShowValue();
        }
    }

    /// <summary>
    /// A DatePicker whose SelectedValue follows SelectedDate both ways.
    /// </summary>
    public class RadDatePicker : DatePicker
    {
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(DateTime?), typeof(RadDatePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedValueProperty_Changed));

        public DateTime? SelectedValue
        {
            get { return (DateTime?)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectedDateChanged(e);
            if (SelectedValue?.Date != SelectedDate)
                SetCurrentValue(SelectedValueProperty, SelectedDate);
        }

        private static void SelectedValueProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            RadDatePicker picker = (RadDatePicker)d;
            DateTime? date = ((DateTime?)e.NewValue)?.Date;
            if (picker.SelectedDate != date)
                picker.SetCurrentValue(SelectedDateProperty, date);
        }
    }

    /// <summary>
    /// A text box for a date with time in the current culture's short format ("31.12.2023 15:30");
    /// the text is taken over on Enter and when the box loses focus, an empty text gives null.
    /// </summary>
    public class RadDateTimePicker : TextBox
    {
        /// <summary>
        /// This stub is a bare TextBox with no drop-down calendar or clock and no InputMode.
        /// Telerik's RadDateTimePicker offers both pickers in a drop-down.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(DateTime?), typeof(RadDateTimePicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedValueProperty_Changed));

        public DateTime? SelectedValue
        {
            get { return (DateTime?)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            Commit();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Enter)
                Commit();
        }

        private void Commit()
        {
            string text = Text.Trim();
            if (text.Length == 0)
                SetCurrentValue(SelectedValueProperty, null);
            else if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime value))
                SetCurrentValue(SelectedValueProperty, value);
            ShowValue();
        }

        private void ShowValue()
        {
            Text = SelectedValue?.ToString("g", CultureInfo.CurrentCulture) ?? "";
        }

        private static void SelectedValueProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((RadDateTimePicker)d).ShowValue();
        }
    }
}
