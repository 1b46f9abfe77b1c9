/*
 * Markup-extension multi-value converter that hands the first bound value, cast to Entity, and the
 * second bound value, as context, to an EntityConverter built in Complex mode.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;
using ObnoNix.Converters;
using ZalvoVel;
using ValbeRia.Entities;

namespace Galsavan.Converters
{
	#region ProductHintEntityConverter

	public class ProductHintEntityConverter : MarkupExtension, IMultiValueConverter
	{
		private readonly EntityConverter EntityConverter;

		public ProductHintEntityConverter()
		{
			EntityConverter = new EntityConverter(EntityConverterMethod.Complex);
		}

		/// <summary>
		/// Returns itself, so XAML can use the converter inline without declaring a resource.
		/// </summary>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}

		object IMultiValueConverter.Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// At least two bound values are expected. The first is cast with CastOrDefault, and
			// the second is passed through unchanged.
			Entity entity = values[0].CastOrDefault<Entity>();
			object context = values[1];

			return EntityConverter.Convert(entity, context);
		}

		object[] IMultiValueConverter.ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	#endregion
}
