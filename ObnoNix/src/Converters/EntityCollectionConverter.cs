/*
 * Derives display values from a bound collection, with the branch chosen by Method. The branches
 * give filtered composition elements by molecule type, a singular or plural active-component
 * label, a bracketed equivalents text, a comma-joined list of active components across items, or
 * contacts grouped by type. Each branch first checks the value's runtime type, and a value of
 * another type falls through to a null result instead of an error.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using GalsavanData.DataService.Entities;
using GalsavanData.DataService.Enums;
using ZalvoVel;
using ZalvoVel.Extensions;
using ZalvoVel.UI;

namespace ObnoNix.Converters
{
    /// <summary>
    /// Each member expects a specific collection type as the value; any other value converts to
    /// null.
    /// </summary>
    public enum EntityCollectionConverterMethod
    {
        CompositionElementsActive,
        CompositionElementsActiveLabel,
        CompositionElementsIngredient,
        CompositionElementsOther,
        EquivalentsAsText,
        ItemsActiveComponents,
        ContactsByType
    }

    public sealed class EntityCollectionConverter : ConverterBase<IEnumerable, object, object>
    {
        public EntityCollectionConverterMethod Method { get; set; }

        public EntityCollectionConverter(EntityCollectionConverterMethod method)
        {
            Method = method;
        }

        public override object Convert(IEnumerable value, object parameter)
        {
            switch (Method)
            {
                case EntityCollectionConverterMethod.CompositionElementsActive:

                    if (value is GalsavanCompositionElementCollection compositionElements)
                    {
                        // The filtered elements go into a new collection, so the source collection
                        // is not modified.
                        return new GalsavanCompositionElementCollection(compositionElements.Where(compositionElement => compositionElement.Type == GalsavanMoleculeType.ActiveComponent));
                    }
                    break;

                case EntityCollectionConverterMethod.CompositionElementsActiveLabel:

                    if (value is GalsavanCompositionElementCollection compositionActiveElements)
                    {
                        var activeComponents = compositionActiveElements.Where(compositionElement => compositionElement.Type == GalsavanMoleculeType.ActiveComponent);

                        // Example: two active components give the plural label and one gives the
                        // singular. None returns null instead of a label.
                        switch (activeComponents.Count())
                        {
                            case 0: return null;
                            case 1: return "Wirkstoff:";
                            default: return "Wirkstoffe:";
                        }
                    }
                    break;

                case EntityCollectionConverterMethod.CompositionElementsIngredient:

                    if (value is GalsavanCompositionElementCollection compositionElements2)
                    {
                        return new GalsavanCompositionElementCollection(compositionElements2.Where(compositionElement => compositionElement.Type == GalsavanMoleculeType.InactiveComponent));
                    }
                    break;

                case EntityCollectionConverterMethod.CompositionElementsOther:

                    if (value is GalsavanCompositionElementCollection compositionElements3)
                    {
                        // Also excludes biological molecules and pharmacologically inactive
                        // extenders, so those two types appear in none of the three filtered
                        // lists.
                        return new GalsavanCompositionElementCollection(compositionElements3.Where(compositionElement => compositionElement.Type.EqualsNone(GalsavanMoleculeType.ActiveComponent, GalsavanMoleculeType.InactiveComponent, GalsavanMoleculeType.BiologicalMolecule, GalsavanMoleculeType.PharmacologicallyInactiveExtenders)));
                    }
                    break;

                case EntityCollectionConverterMethod.EquivalentsAsText:

                    if (value is GalsavanCompositionElementCollection equivalents)
                    {
                        // An empty collection yields an empty string, not null, because both the
                        // prefix and the closing bracket depend on a nonzero count.
                        string retVal = equivalents.Count() != 0 ? " (entspr.: " : string.Empty;
                        foreach (GalsavanCompositionElement compositionElement in equivalents)
                        {
                            retVal += compositionElement.Name;
                            retVal += compositionElement.MassFrom.HasValue ? " " + new NumberToStringConverter().Convert(compositionElement.MassFrom, null) + compositionElement.Unit + ", " : string.Empty;
                        }
                        // Trimming removes the ", " left after the last element with a mass.
                        // Example: A with MassFrom 5 and Unit mg adds "A", then a space, the
                        // converted 5 and "mg, ".
                        retVal = retVal.Trim(',', ' ');
                        retVal += equivalents.Count() != 0 ? ")" : string.Empty;

                        return retVal;
                    }
                    break;

                case EntityCollectionConverterMethod.ItemsActiveComponents:

                    if (value is GalsavanItemCollection items)
                    {
                        // Flattens all items' elements and keeps active components. Only the name
                        // is used unless parameter is the boolean true; then a mass and unit
                        // follow only when both exist. The parts are handed to AsString with ", ".
                        return items.SelectMany(itm => itm.CompositionElements).Where(compositionElement => compositionElement.Type == GalsavanMoleculeType.ActiveComponent).Select(compositionElement => (parameter is bool showContents && showContents) ? compositionElement.Name + (compositionElement.MassFrom.HasValue && compositionElement.Unit != null ? " " + GalsavanConvert.NumberToString(compositionElement.MassFrom, false) + " " + compositionElement.Unit : string.Empty) : compositionElement.Name).AsString(", ");
                    }
                    break;

                case EntityCollectionConverterMethod.ContactsByType:

                    if (value is GalsavanContactCollection contacts)
                    {
                        // Groups keep the order in which each type first appears; each entry
                        // exposes the type as key and its contacts as the Addresses array.
                        return contacts.GroupBy(a => a.Type).Select(a => new { key = a.Key, Addresses = a.ToArray() }).ToArray();
                    }
                    break;

                default:
                    // Reached only for a Method value outside the enum's members.
                    throw new InvalidEnumArgumentException();
            }

            return null;
        }
    }
}
