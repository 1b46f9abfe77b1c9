/*
 * A WPF user control that wraps an inner Button, named Button in its XAML, and exposes dependency
 * properties for the text, icon, icon colour, visual style, default and cancel flags, command and
 * command parameter. Each CLR property reads and writes its dependency property through the base
 * class's GetValue and SetValue overloads, which take a lambda naming the property. Only
 * ButtonStyle has a change callback, and it pushes Background, Foreground and BorderThickness
 * values straight onto the inner button.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using ObnoNix;
using ObnoNix.Controls;
using ObnoNix.UI;
using ZalvoVel.UI;
using static System.String;

namespace Galsavan
{
    public partial class GalsavanButton : ControlBase
    {
        /// <summary>
        /// Each property is registered by name alone; only IconColor and ButtonStyle pass metadata,
        /// for a default value or a change callback.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyPropertyEx.Register("Text");
        public static readonly DependencyProperty IconProperty = DependencyPropertyEx.Register("Icon");
        /// <summary>
        /// Icon colour falls back to black when nothing sets it.
        /// </summary>
        public static readonly DependencyProperty IconColorProperty = DependencyPropertyEx.Register("IconColor", new PropertyMetadata(Colors.Black));
        /// <summary>
        /// WPF calls a change callback only when the effective value changes, so a button that
        /// stays on Default never runs the callback and keeps the look its XAML gives it.
        /// </summary>
        public static readonly DependencyProperty ButtonStyleProperty = DependencyPropertyEx.Register("ButtonStyle", new PropertyMetadata(GalsavanButtonStyle.Default, ButtonStyleProperty_Changed));
        public static readonly DependencyProperty IsDefaultProperty = DependencyPropertyEx.Register("IsDefault");
        public static readonly DependencyProperty IsCancelProperty = DependencyPropertyEx.Register("IsCancel");
        public static readonly DependencyProperty CommandProperty = DependencyPropertyEx.Register("Command");
        public static readonly DependencyProperty CommandParameterProperty = DependencyPropertyEx.Register("CommandParameter");

        public string Text
        {
            get => GetValue(() => Text);
            set => SetValue(() => Text, value);
        }

        public string Icon
        {
            get => GetValue(() => Icon);
            set => SetValue(() => Icon, value);
        }

        public Color IconColor
        {
            get => GetValue(() => IconColor);
            set => SetValue(() => IconColor, value);
        }

        public GalsavanButtonStyle ButtonStyle
        {
            get => GetValue(() => ButtonStyle);
            set => SetValue(() => ButtonStyle, value);
        }

        public bool IsDefault
        {
            get => GetValue(() => IsDefault);
            set => SetValue(() => IsDefault, value);
        }

        public bool IsCancel
        {
            get => GetValue(() => IsCancel);
            set => SetValue(() => IsCancel, value);
        }

        public ICommand Command
        {
            get => GetValue(() => Command);
            set => SetValue(() => Command, value);
        }

        public object CommandParameter
        {
            get => GetValue(() => CommandParameter);
            set => SetValue(() => CommandParameter, value);
        }

        public GalsavanButton()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Reads the new style from the property instead of the event args; inside the callback
        /// both hold the same value.
        /// </summary>
        private static void ButtonStyleProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs _)
        {
            GalsavanButton galsavanButton = (GalsavanButton) d;

            switch (galsavanButton.ButtonStyle)
            {
                case GalsavanButtonStyle.Default:
                    // Clear any local values, so that we're back to the defaults from FusionStyles.
                    galsavanButton.Button.ClearValue(Control.BackgroundProperty);
                    galsavanButton.Button.Foreground = Brushes.Black;
                    galsavanButton.Button.BorderThickness = new Thickness(1);
                    break;
                // Assigning null locally overrides the styled background, so nothing is painted
                // behind the content, whereas ClearValue brings the styled background back.
                case GalsavanButtonStyle.Light:
                    galsavanButton.Button.Background = null;
                    galsavanButton.Button.Foreground = Brushes.Black;
                    galsavanButton.Button.BorderThickness = new Thickness(1);
                    break;
                // Same as Light, but with no border, so only the foreground content is drawn.
                case GalsavanButtonStyle.Transparent:
                    galsavanButton.Button.Background = null;
                    galsavanButton.Button.Foreground = Brushes.Black;
                    galsavanButton.Button.BorderThickness = new Thickness(0);
                    break;
                case GalsavanButtonStyle.Warning:
                    // Clear any local values, so that we're back to the defaults from FusionStyles.
                    galsavanButton.Button.ClearValue(Control.BackgroundProperty);
                    // A new brush is created on each style change, so the shared GalsavanColors
                    // value is never frozen or changed through the button.
                    galsavanButton.Button.Foreground = new SolidColorBrush(GalsavanColors.Red);
                    galsavanButton.Button.BorderThickness = new Thickness(1);
                    break;
                // Combines the red warning foreground with the Transparent layout: no local
                // background and a zero border.
                case GalsavanButtonStyle.WarningTransparent:
                    galsavanButton.Button.Background = null;
                    galsavanButton.Button.Foreground = new SolidColorBrush(GalsavanColors.Red);
                    galsavanButton.Button.BorderThickness = new Thickness(0);
                    break;
                // Reached only by enum values outside the declared members, such as an integer
                // cast to GalsavanButtonStyle.
                default:
                    throw new InvalidEnumArgumentException();
            }
        }

    }
}
