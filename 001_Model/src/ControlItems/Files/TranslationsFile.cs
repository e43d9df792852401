/*
 * Two identically shaped XML containers of Text entries. Each entry has an id and a list of
 * per-language translations, and the lists are created in the constructors.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Model.ControlItems.Files
{
    public class TranslationsFileContent
    {
        [XmlElement("Text")]
        public List<TextFileContent> Text { set; get; }

        public TranslationsFileContent()
        {
            Text = new List<TextFileContent>();
        }
    }

    public class EnumTranslationsFileContent
    {
        [XmlElement("Text")]
        public List<TextFileContent> Text { set; get; }

        public EnumTranslationsFileContent()
        {
            Text = new List<TextFileContent>();
        }
    }

    public class TextFileContent
    {
        /// <summary>
        /// Kept as a string here, while register text ids are ints.
        /// </summary>
        [XmlAttribute("id")]
        public string TextId { set; get; }

        [XmlElement("Translation")]
        public List<TranslationFileContent> Translations { set; get; }

        public TextFileContent() => Translations = new List<TranslationFileContent>();
    }

    public class TranslationFileContent
    {
        /// <summary>
        /// The language is identified by its own id attribute, separate from the text id.
        /// </summary>
        [XmlAttribute("id")]
        public string LanguageId { set; get; }
        [XmlAttribute("text")]
        public string TranslationText { set; get; }
    }
}
