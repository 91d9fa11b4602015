using System;
using System.Globalization;
using System.Linq;

namespace Syranex.Core
{
    public static class Constants
    {
        /// <summary>
        /// The two-letter code of a language named as the engine names it ("English" gives "en"),
        /// "en" when the name is unknown.
        /// </summary>
        public static string GetLanguage(string systemLanguageName)
        {
            CultureInfo culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                .FirstOrDefault(x => string.Equals(x.EnglishName, systemLanguageName, StringComparison.OrdinalIgnoreCase));
            return culture == null || culture == CultureInfo.InvariantCulture ? "en" : culture.TwoLetterISOLanguageName;
        }
    }
}
