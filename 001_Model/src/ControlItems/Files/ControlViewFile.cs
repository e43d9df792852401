/*
 * XmlSerializer shape of the control view file: a root with version, Modbus table, enum and
 * structure sections. The constructors pre-create every child container and list, so missing
 * elements deserialize as empty collections rather than null. Version is the exception and stays
 * null when its element is absent.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Model.ControlItems.Files
{
    public class ControlViewFileModel
    {
        /// <summary>
        /// This section is not created in the constructor, so it is null when the element is
        /// missing.
        /// </summary>
        [XmlElement("Version")]
        public FirmwareVersionFileContent Version { set; get; }
        
        [XmlElement("ModbusTables")]
        public ModbusTablesFileContent ModbusTables { set; get; }

        [XmlElement("Enums")]
        public EnumsFileContent Enums { set; get; }
        
        [XmlElement("Structure")]
        public StructureFileContent Structure { set; get; }

        public ControlViewFileModel()
        {
            ModbusTables = new ModbusTablesFileContent();
            Enums = new EnumsFileContent();
            Structure = new StructureFileContent();
        }
    }

    public class FirmwareVersionFileContent
    {
        [XmlAttribute("app")]
        public string AppVersion { get; set; }

        /// <summary>
        /// The build attribute is read as an int, so non-numeric text makes deserialization fail.
        /// </summary>
        [XmlAttribute("build")]
        public int Build { get; set; }

        [XmlAttribute("time")]
        public string CreationTime { get; set; }
    }

    
    public class EnumsFileContent
    {
        /// <summary>
        /// Without an array wrapper, the repeated Enum elements sit directly inside the Enums
        /// element.
        /// </summary>
        [XmlElement("Enum")]
        public List<EnumFileContent> Enums { set; get; }

        public EnumsFileContent()
        {
            Enums = new List<EnumFileContent>();
        }
    }

    public class EnumFileContent
    {
        [XmlAttribute("name")]
        public string EnumName { set; get; }

        [XmlElement("EnumItem")]
        public List<EnumItemFileContent> EnumItems { set; get; }

        public EnumFileContent()
        {
            EnumItems = new List<EnumItemFileContent>();
        }
    }

    public class EnumItemFileContent
    {
        [XmlAttribute("index")]
        public int EnumItemIndex { set; get; }

        /// <summary>
        /// The name attribute is read as an int, not as text, so a non-numeric value fails
        /// deserialization.
        /// </summary>
        [XmlAttribute("name")]
        public int EnumItemName { set; get; }

        /// <summary>
        /// Stays null when the rel attribute is absent.
        /// </summary>
        [XmlAttribute("rel")]
        public string EnumItemRelation { set; get; }
    }
}
