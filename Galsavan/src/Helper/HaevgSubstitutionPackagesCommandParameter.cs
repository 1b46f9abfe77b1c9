using System.Windows;

namespace Galsavan.Helper
{
    /// <summary>
    /// Parameter of ContentProductDetailsViewModel.HaevgSubstitutionPackagesCommand, bound in the
    /// package row to the package's PZN and HZV category. A Freezable, so its bindings see the
    /// row's data context.
    /// </summary>
    public sealed class HaevgSubstitutionPackagesCommandParameter : Freezable
    {
        public static readonly DependencyProperty PznProperty = DependencyProperty.Register(nameof(Pzn), typeof(string), typeof(HaevgSubstitutionPackagesCommandParameter));

        public static readonly DependencyProperty HaevgCategoryProperty = DependencyProperty.Register(nameof(HaevgCategory), typeof(string), typeof(HaevgSubstitutionPackagesCommandParameter));

        public string Pzn
        {
            get { return (string)GetValue(PznProperty); }
            set { SetValue(PznProperty, value); }
        }

        public string HaevgCategory
        {
            get { return (string)GetValue(HaevgCategoryProperty); }
            set { SetValue(HaevgCategoryProperty, value); }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new HaevgSubstitutionPackagesCommandParameter();
        }
    }
}
