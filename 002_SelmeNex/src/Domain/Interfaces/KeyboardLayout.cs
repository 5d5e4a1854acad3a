/*
 * Immutable description of a keyboard layout with its language and culture names. The
 * parameterless constructor leaves every property null, and because all properties are get-only, a
 * constructor is the only place they can be assigned.
 */
using RenbeNex.Contracts;

namespace SelmeNex.Domain.Interfaces
{
    public class KeyboardLayout : IValidReplayMessage, IValidServiceMessage
    {
        public KeyboardLayout()
        {
        }

        /// <summary>
        /// All thirteen parameters are strings, so swapped arguments still compile. Pass them in
        /// this order: id, code, the English and localized names, the two- and three-letter
        /// language codes, the three language names, then the culture code and the three culture
        /// names.
        /// </summary>
        public KeyboardLayout(string id, string code, string englishName, string localizedName,
            string languageCode2, string languageCode3, string languageEnglishName,
            string languageLocalizedName, string languageNativeName,
            string cultureCode, string cultureEnglishName,
            string cultureLocalizedName, string cultureNativeName)
        {
            Id = id;
            Code = code;
            EnglishName = englishName;
            LocalizedName = localizedName;
            LanguageCode2 = languageCode2;
            LanguageCode3 = languageCode3;
            CultureCode = cultureCode;
            CultureEnglishName = cultureEnglishName;
            CultureLocalizedName = cultureLocalizedName;
            CultureNativeName = cultureNativeName;
            LanguageEnglishName = languageEnglishName;
            LanguageLocalizedName = languageLocalizedName;
            LanguageNativeName = languageNativeName;
        }

        public string Id { get; }
        public string Code { get; }
        public string EnglishName { get; }

        public string LocalizedName { get; }

        public string LanguageCode2 { get; }

        public string LanguageCode3 { get; }
        public string LanguageEnglishName { get; }
        public string LanguageLocalizedName { get; }
        public string LanguageNativeName { get; }

        public string CultureCode { get; }

        public string CultureEnglishName { get; }

        public string CultureLocalizedName { get; }

        public string CultureNativeName { get; }
    }
}
