/*
 * Holds one text with its id, enum number, relation and translations per culture. Translation
 * picks the entry whose two-letter language matches the culture of the given TranslateExtension,
 * and otherwise falls back to Id.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Localization.Helper;

namespace Model.Helper
{
    public class TranslatedText
    {
        public int EnumNumber { get; }
        public string Id { get; }

        public Dictionary<CultureInfo, string> Translations { get; }
        public string Relation { get; }

        /// <summary>
        /// With no match, FirstOrDefault yields a default pair with a null Value, so Id is
        /// returned. Example: a German Ci with only an English entry returns Id. If several
        /// cultures share a language, enumeration order decides.
        /// </summary>
        public string Translation =>
            Translations.FirstOrDefault(x =>
                x.Key.TwoLetterISOLanguageName == _translateExtension.Ci.TwoLetterISOLanguageName).Value ?? Id;

        private readonly TranslateExtension _translateExtension;


        public TranslatedText(string id, int enumNumber, Dictionary<CultureInfo, string> translations, TranslateExtension translateExtension, string relation)
        {
            EnumNumber = enumNumber;
            Id = id;
            Translations = translations;
            Relation = relation;
            _translateExtension = translateExtension;
        }
    }
}
