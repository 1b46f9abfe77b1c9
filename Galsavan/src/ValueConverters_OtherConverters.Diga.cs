/*
 * Converts Diga-related bound data according to a method chosen at construction. The three
 * prescription-unit methods merge each unit's catalog entries or exclusion criteria into one
 * duplicate-free collection, keeping the first entry found for each code. The display-name method
 * joins a Diga name with its module name. Any method not handled returns null.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using GalsavanData.DataService.Entities;
using ZalvoVel.UI;
using ZalvoVel.Extensions;

#endregion using

namespace Galsavan
{
    public sealed class DigaConverter : ConverterBase<object, object>
    {
        #region Properties

        /// <summary>
        /// Settable after construction, so Convert switches on whatever value is current at each
        /// call.
        /// </summary>
        public DigaConverterMethod Method { get; set; }

        #endregion Properties

        #region Constructors

        public DigaConverter(DigaConverterMethod method)
		{
			Method = method;
		}

        #endregion Constructors

        public override object Convert(object value)
        {
            switch (Method)
            {
                case DigaConverterMethod.IndicationsFromPrescriptionUnits:
                    {
                        var units = value as GalsavanDigaPrescriptionUnitCollection;

                        // Keyed by Code so that the first entry for each code wins. For example,
                        // units listing codes A,B and B,C yield entries for A, B and C, with B
                        // taken from the first unit.
                        var result = new Dictionary<string, GalsavanCatalogEntry>();
                        units.ForEach((unit) =>
                        {
                            foreach (GalsavanCatalogEntry entry in unit.IndicationsCatalog)
                            {
                                // Null entries are skipped before their Code is read.
                                if (entry != null && !result.ContainsKey(entry.Code))
                                {
                                    result.Add(entry.Code, entry);
                                }
                            }
                        });

                        return new GalsavanCatalogEntryCollection(result.Values);
                    }
                case DigaConverterMethod.ContraIndicationsFromPrescriptionUnits:
                    {
                        var units = value as GalsavanDigaPrescriptionUnitCollection;

                        var result = new Dictionary<string, GalsavanCatalogEntry>();

                        units.ForEach((unit) =>
                        {
                            foreach (GalsavanCatalogEntry entry in unit.ContraindicationsCatalog)
                            {
                                if (!result.ContainsKey(entry.Code))
                                {
                                    result.Add(entry.Code, entry);
                                }
                            }
                        });

                        return new GalsavanCatalogEntryCollection(result.Values);
                    }
                case DigaConverterMethod.ContraindicationExlusionCriteriaFromPrescriptionUnits:
                    {
                        var units = value as GalsavanDigaPrescriptionUnitCollection;

                        // Duplicates are found with a linear Contains on the list, and a null
                        // criterion is kept once like any other value.
                        var result = new List<string>();

                        units.ForEach((unit) =>
                        {
                            if (!result.Contains(unit.ContraindicationExlusionCriteria))
                            {
                                result.Add(unit.ContraindicationExlusionCriteria);
                            }                            
                        });

                        // Returns a plain List of strings, unlike the two catalog branches, which
                        // return a GalsavanCatalogEntryCollection.
                        return result;
                    }
                case DigaConverterMethod.DigaDisplayName:
                    {
                        if (value != null)
                        {
                            var digaModule = value as GalsavanDigaModule;
                            // The module name is appended only when it is non-empty and differs
                            // from the Diga name, using case-sensitive Equals. For example, Diga
                            // "X" with module "Y" gives "X - Modul: Y", while module "X" gives
                            // just "X".
                            return digaModule.Diga.Name + ((digaModule.Name.IsNullOrEmpty() || digaModule.Name.Equals(digaModule.Diga.Name)) ? string.Empty : " - Modul: " + digaModule.Name);
                        }

                        return string.Empty;
                    }

                default:
                    break;
            }

            // Reached through the default case, so any method not handled above yields null.
            return null;
        }
    }
}
