/*
 * XML shape of the Modbus tables: each table holds register blocks, and each block holds
 * registers. Each RegisterFileContent is one datapoint's raw attributes, which the second
 * ControlItemModel constructor turns into a model together with a register type and translations.
 * The constructors create the child lists, so a table or block without children yields an empty
 * list. Int attributes that are absent deserialize as 0, and string attributes as null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Model.ControlItems.Files
{
    public class ModbusTablesFileContent
    {
        [XmlElement("ModbusTable")]
        public List<ModbusTableFileContent> ModbusTables { set; get; }

        public ModbusTablesFileContent()
        {
            ModbusTables = new List<ModbusTableFileContent>();
        }
    }

    public class ModbusTableFileContent
    {
        [XmlAttribute("index")]
        public int RegisterIndex { set; get; }

        [XmlAttribute("name")]
        public string RegisterName { set; get; }

        /// <summary>
        /// A public field rather than a property; XmlSerializer reads and writes public fields the
        /// same way.
        /// </summary>
        [XmlElement("RegisterBlock")]
        public List<RegisterBlockFileContent> RegisterBlocks;

        public ModbusTableFileContent()
        {
            RegisterBlocks = new List<RegisterBlockFileContent>();
        }
    }

    public class RegisterBlockFileContent
    {
        [XmlAttribute("start_index")]
        public int StartIndex { set; get; }

        [XmlAttribute("count")]
        public int Count { set; get; }

        /// <summary>
        /// Read as an int, so a boolean-looking value such as "true" fails deserialization.
        /// </summary>
        [XmlAttribute("for_user")]
        public int ForUser { set; get; }

        [XmlElement("Register")]
        public List<RegisterFileContent> Registers;

        public RegisterBlockFileContent()
        {
            Registers = new List<RegisterFileContent>();
        }
    }

    public class RegisterFileContent
    {
        [XmlAttribute("index")]
        public int Index { set; get; }
        /// <summary>
        /// A numeric translation id, looked up in the translations dictionary to give the object
        /// name.
        /// </summary>
        [XmlAttribute("text")]

        public int Text { set; get; }

        [XmlAttribute("dataType")]
        public string DataType { set; get; }

        [XmlAttribute("scale")]
        public double Scale { set; get; }

        [XmlAttribute("unit")]
        public string Unit { set; get; }

        /// <summary>
        /// ControlItemModel copies DefaultValue from the separate default_value attribute, not this
        /// one.
        /// </summary>
        [XmlAttribute("default")]
        public int Default { set; get; }

        /// <summary>
        /// Limits stay strings; an empty or absent high-limit makes ControlItemModel choose limits
        /// from the data type.
        /// </summary>
        [XmlAttribute("high-limit")]
        public string HighLimit { set; get; }

        [XmlAttribute("low-limit")]
        public string LowLimit { set; get; }

        [XmlAttribute("control_id")]
        public string ControlId { set; get; }

        [XmlAttribute("icon_id")]
        public string IconName { set; get; }

        [XmlAttribute("step_size")]
        public string StepSize { set; get; }

        /// <summary>
        /// These hold semicolon-separated numeric translation ids, such as "3;7", each parsed with
        /// int.Parse.
        /// </summary>
        [XmlAttribute("main_group")]
        public string MainGroup { set; get; }

        [XmlAttribute("sub_group")]
        public string SubGroup { set; get; }

        [XmlAttribute("headline")]
        public string Headline { set; get; }

        [XmlAttribute("support-order")]
        public int SupportOrder { set; get; }

        /// <summary>
        /// An absent order, like an absent support-order, deserializes to 0, which ControlItemModel
        /// replaces with int.MaxValue.
        /// </summary>
        [XmlAttribute("order")]
        public int Order { set; get; }

        [XmlAttribute("is-active-dp")]
        public int IsActiveDp { set; get; }

        [XmlAttribute("color")]
        public string Color { set; get; }

        [XmlAttribute("reference")]
        public string Reference { set; get; }

        [XmlAttribute("default_value")]
        public int DefaultValue { get; set; }

        [XmlAttribute("group")]
        public string Group { set; get; }
    }
}
