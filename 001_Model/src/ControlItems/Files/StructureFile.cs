/*
 * XML shape of the navigation structure, a three-level tree of main groups, sub groups and
 * headlines. Each level has a name and a numeric translation id, and the constructors pre-create
 * the child lists so absent children give empty lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Model.ControlItems.Files
{
    public class StructureFileContent
    {
        [XmlElement("MainGroup")]
        public List<MainGroupFileContent> MainGroups { get; set; }

        public StructureFileContent()
        {
            MainGroups = new List<MainGroupFileContent>();
        }
    }

    public class MainGroupFileContent
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// Read as an int, so a non-numeric id attribute fails deserialization.
        /// </summary>
        [XmlAttribute("id")]
        public int TranslationId { get; set; }

        [XmlElement("SubGroup")]
        public List<SubGroupFileContent> SubGroups { get; set; }

        public MainGroupFileContent()
        {
            SubGroups = new List<SubGroupFileContent>();
        }
    }

    public class SubGroupFileContent
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("id")]
        public int TranslationId { get; set; }

        /// <summary>
        /// The element name is "HeadLine" with a capital L, and XmlSerializer matches it
        /// case-sensitively.
        /// </summary>
        [XmlElement("HeadLine")]
        public List<HeadlineFileContent> Headlines { get; set; }

        public SubGroupFileContent()
        {
            Headlines = new List<HeadlineFileContent>();
        }
    }

    public class HeadlineFileContent
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("id")]
        public int TranslationId { get; set; }
    }
}
