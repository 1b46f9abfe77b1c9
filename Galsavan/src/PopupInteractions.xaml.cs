/*
 * Draws a diagram of drug or product interactions: products are placed evenly around a circle on
 * the canvas, and each interaction is drawn as a line between its two products. The view model is
 * created with a reference to this popup, and the popup calls UpdateInteractions to rebuild the
 * canvas from the view model's Products and Interactions. Clicking a product forwards that item to
 * the view model's ProductCommand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZalvoVel.Extensions;
using ZalvoVel.Mathematics;
using ZalvoVel.UI;
using ZalvoVel.UI.Extensions;

namespace Galsavan
{
    public partial class PopupInteractions : PopupBase
    {

        private PopupInteractionsViewModel _ViewModel;
        public PopupInteractionsViewModel ViewModel { get => _ViewModel; set => Set(ref _ViewModel, value); }

        #region konstruktor 

        public PopupInteractions()
        {
            // The view model is assigned before InitializeComponent, so XAML bindings already have
            // it when they are first evaluated.
            ViewModel = new PopupInteractionsViewModel(this);
            InitializeComponent();
        }


        #endregion

        private void Product_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element's InteractionProductItem, as resolved by UIContext.Find, becomes
            // the command parameter.
            ViewModel.ProductCommand.Execute(UIContext.Find<InteractionProductItem>(sender));
        }

        public void UpdateInteractions()
        {
            // The angle is computed with integer arithmetic: index * 360 is divided by the product
            // count. With 7 products, index 1 gives 51 degrees instead of 51.43. X and Y are
            // offset from the canvas centre.
            Point GetCirclePosition(int index, double radius) => new Point()
            {
                X = Canvas.Width / 2 + MathEx.Cos(index * 360 / ViewModel.Products.Length, AngleType.Degree) * radius,
                Y = Canvas.Height / 2 + MathEx.Sin(index * 360 / ViewModel.Products.Length, AngleType.Degree) * radius
            };

            // The canvas is cleared first, so each call rebuilds the whole diagram instead of
            // adding to it.
            Canvas.Children.Clear();
            foreach (var interaction in ViewModel.Interactions)
            {
                // Line endpoints use a radius 50 smaller than the product positions, so lines end
                // inside the ring of product controls.
                var pos1 = GetCirclePosition(ViewModel.Products.IndexOf(p => p.ProductId == interaction.ProductId1), Canvas.Height / 2 - 100);
                var pos2 = GetCirclePosition(ViewModel.Products.IndexOf(p => p.ProductId == interaction.ProductId2), Canvas.Height / 2 - 100);
                var line = new System.Windows.Shapes.Line()
                {
                    DataContext = interaction,
                    X1 = pos1.X,
                    Y1 = pos1.Y,
                    X2 = pos2.X,
                    Y2 = pos2.Y,
                    Stroke = interaction.SeverityColor
                };
                // The line's DataContext is the interaction, so thickness and opacity stay bound
                // and follow later changes to the interaction. Stroke is set only once.
                line.SetBinding(System.Windows.Shapes.Line.StrokeThicknessProperty, new System.Windows.Data.Binding(nameof(interaction.LineThickness)));
                line.SetBinding(System.Windows.Shapes.Line.OpacityProperty, new System.Windows.Data.Binding(nameof(interaction.Opacity)));
                Canvas.Children.Add(line);
            }
            // Products are added after all lines, so they render above the lines.
            var index = 0;
            foreach (var product in ViewModel.Products)
            {
                var pos = GetCirclePosition(index++, Canvas.Height / 2 - 50);
                var control = new Control() { Template = this.FindResource<ControlTemplate>("ProductTemplate"), DataContext = product };
                // Each control is shifted left and up by 50 from its circle point.
                Canvas.SetLeft(control, pos.X - 50);
                Canvas.SetTop(control, pos.Y - 50);
                Canvas.Children.Add(control);
            }
        }

        public void ScrollToTop()
        {
            ScrollViewer.ScrollToTop();
        }
    }
}
