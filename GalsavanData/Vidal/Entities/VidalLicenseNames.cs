using System;
using System.Collections.Generic;
using GalsavanData.Configuration;

namespace GalsavanData.Vidal.Entities
{
    /// <summary>German names of the licence products, for order and cancellation mails.</summary>
    public static class VidalLicenseNames
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["data4doc_base"] = "Basismodul Arzt",
            ["data4doc_additionaldoctor"] = "Zusatzmodul weiterer Arzt",
            ["data4doc_dentist"] = "Basismodul Zahnarzt",
            ["data4doc_dentistgroup"] = "Zusatzmodul weiterer Zahnarzt",
            ["data4doc_psychotherapist"] = "Basismodul Psychotherapeut",
            ["data4doc_psychotherapistgroup"] = "Zusatzmodul weiterer Psychotherapeut",
            ["data4doc_hzv"] = "HZV-Modul",
            ["data4doc_adfree"] = "Werbefrei-Modul",
            ["solnorex_palliative"] = "Palliativmedizin-Modul",
        };

        /// <summary>The name of a product key; singleLicense marks it as the licence of a single practice.</summary>
        public static string GetDisplayName(string product, bool singleLicense = true)
        {
            string name = product != null && Names.TryGetValue(product, out var known) ? known : product;
            return singleLicense ? name + " (Einzelpraxis)" : name;
        }

        /// <summary>
        /// The names of the modules of a licence. With selectedModules the modules ticked in an order
        /// count; otherwise the booked modules whose expiry date has not passed.
        /// </summary>
        public static string[] GetLicenseName(UserLicense license, bool singleLicense = true, bool selectedModules = false)
        {
            var names = new List<string>();
            if (license == null)
            {
                return names.ToArray();
            }

            void Add(string product, bool module, DateTime? expiry)
            {
                if (module && (selectedModules || expiry == null || expiry >= DateTime.Today))
                {
                    names.Add(GetDisplayName(product, singleLicense));
                }
            }

            Add("data4doc_base", license.ModuleBase, license.ModuleBaseExpiry);
            Add("data4doc_additionaldoctor", license.ModuleAdditionalDoctor, license.ModuleAdditionalDoctorExpiry);
            Add("data4doc_dentist", license.ModuleDentist, license.ModuleDentistExpiry);
            Add("data4doc_dentistgroup", license.ModuleDentistGroup, license.ModuleDentistGroupExpiry);
            Add("data4doc_psychotherapist", license.ModulePsychotherapist, license.ModulePsychotherapistExpiry);
            Add("data4doc_psychotherapistgroup", license.ModulePsychotherapistGroup, license.ModulePsychotherapistGroupExpiry);
            Add("data4doc_hzv", license.ModuleHzv, license.ModuleHzvExpiry);
            Add("data4doc_adfree", license.ModuleAdFree, license.ModuleAdFreeExpiry);
            return names.ToArray();
        }
    }
}
