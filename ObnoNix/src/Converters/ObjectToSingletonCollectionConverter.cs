/*
 * Wraps any single value, null included, in a one-element array so it can feed a binding that
 * expects a collection.
 */
using System;
using ZalvoVel.UI;

namespace ObnoNix.Converters
{
	public sealed class ObjectToSingletonCollectionConverter : ConverterBase<Object, System.Collections.IEnumerable>
	{
		public override System.Collections.IEnumerable Convert(Object value)
		{
			return new Object[] { value };
		}
	}
}
