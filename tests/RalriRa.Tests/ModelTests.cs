/*
 * Tests how the model layer turns description data into items and devices. ControlItemModel is
 * built from register entries against fixed translation and enum tables, and its groups, defaults,
 * limits, enum or bit-field handling and change notices are checked. The XML description is
 * deserialized into ControlViewFileModel, including an empty document. Device splits a device name
 * into display and modules names and localizes the translation file name through a fake ILocalize,
 * which the Device tests set before building a device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using CommonLib.Enums;
using CommonLib.Helper;
using Localization.Helper;
using Model.ControlItems;
using Model.ControlItems.Files;
using Model.Enums;
using Model.Helper;
using Xamarin.Forms;
using Xunit;
using Device = Model.Helper.Device;

namespace RalriRa.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Translation ids map to texts. Ids missing from this table, such as 99 below, test the
        /// empty fallback.
        /// </summary>
        private static readonly Dictionary<int, string> Translations = new Dictionary<int, string>
        {
            { 3, "Heating" }, { 7, "Cooling" }, { 10, "Setpoint" }
        };

        /// <summary>
        /// The only enum table the builder knows. Its numbers 0 to 3 set the range of an item that
        /// uses it.
        /// </summary>
        private static readonly List<KeyValuePair<string, List<EnumNumberText>>> Enums = new List<KeyValuePair<string, List<EnumNumberText>>>
        {
            new KeyValuePair<string, List<EnumNumberText>>("enum_mode", new List<EnumNumberText>
            {
                new EnumNumberText(0, "Off", null), new EnumNumberText(1, "Day", null),
                new EnumNumberText(2, "Night", null), new EnumNumberText(3, "Away", null)
            })
        };

        /// <summary>
        /// Table 3 is used unless a test gives another table.
        /// </summary>
        private static ControlItemModel Build(RegisterFileContent register, int table = 3)
        {
            return new ControlItemModel(register, table, Enums, Translations);
        }

        [Fact]
        public void RegisterEntry_GroupsComeFromTranslationIds()
        {
            // Groups are ';'-separated translation ids, so "3;7" gives two names. An unknown id
            // gives an empty string, as does an unset headline.
            var item = Build(new RegisterFileContent { Text = 10, MainGroup = "3;7", SubGroup = "99" });

            Assert.Equal(new[] { "Heating", "Cooling" }, item.MainGroup);
            Assert.Equal(new[] { string.Empty }, item.SubGroup);
            Assert.Equal(new[] { string.Empty }, item.Headline);
            Assert.Equal("Setpoint", item.ObjectName);
            // A group text that is not a number throws FormatException while the item is being
            // built.
            Assert.Throws<FormatException>(() => Build(new RegisterFileContent { MainGroup = "heating" }));
        }

        [Fact]
        public void RegisterEntry_UnsetOrderAndScaleGetTheirDefaults()
        {
            var unset = Build(new RegisterFileContent());
            var set = Build(new RegisterFileContent { Order = 5, SupportOrder = 2, Scale = 0.1 });

            // An unset order sorts as int.MaxValue, and an unset scale of 0 becomes 1.0.
            Assert.Equal(int.MaxValue, unset.Order);
            Assert.Equal(int.MaxValue, unset.SupportOrder);
            Assert.Equal(1.0, unset.Scale);
            Assert.Equal(5, set.Order);
            Assert.Equal(2, set.SupportOrder);
            Assert.Equal(0.1, set.Scale);
        }

        /// <summary>
        /// With no limits given, the range comes from the data type, for example -32768 to 32767
        /// for INT16. The last row takes both given limits, 16 to 30.
        /// </summary>
        [Theory]
        [InlineData("INT16", null, null, "-32768", "32767")]
        [InlineData("UINT16", null, "5", "0", "65535")]
        [InlineData("BOOL", null, null, "0", "1")]
        [InlineData("INT16", "30", "16", "16", "30")]
        public void RegisterEntry_LimitsComeFromTheDataTypeUnlessGiven(string dataType, string high, string low, string min, string max)
        {
            var item = Build(new RegisterFileContent { DataType = dataType, HighLimit = high, LowLimit = low });

            Assert.Equal(min, item.MinValue);
            Assert.Equal(max, item.MaxValue);
        }

        [Fact]
        public void RegisterEntry_UnitPrefixSelectsEnumOrBitField()
        {
            // A unit naming a known enum replaces the range with the enum's numbers 0 to 3, sets
            // step 1 over the given 5, and clears the unit text. An unknown enum name falls back
            // to the UINT16 range. The "bitfielt_" prefix marks a bit field, and a control id with
            // no matching ControlTypes value gives Undefined.
            var enumItem = Build(new RegisterFileContent { DataType = "UINT16", Unit = "enum_mode", StepSize = "5", ControlId = "Multistate" });
            var unknownEnum = Build(new RegisterFileContent { DataType = "UINT16", Unit = "enum_other" });
            var bitField = Build(new RegisterFileContent { Unit = "bitfielt_alarms", ControlId = "NoSuchControl" });

            Assert.True(enumItem.HasEnumValue);
            Assert.Equal(string.Empty, enumItem.Unit);
            Assert.Equal(("0", "3", "1"), (enumItem.MinValue, enumItem.MaxValue, enumItem.StepSize));
            Assert.Equal(ControlTypes.Multistate, enumItem.ControlType);
            Assert.Equal("65535", unknownEnum.MaxValue);
            Assert.True(bitField.IsBitfield);
            Assert.False(bitField.HasEnumValue);
            Assert.Equal(ControlTypes.Undefined, bitField.ControlType);
        }

        [Fact]
        public void Values_OnlyChangesAndTwoNameListsAreTaken()
        {
            var item = new ControlItemModel(1, ModbusDatapointType.HoldingRegisters);
            var raised = new List<string>();
            item.PropertyChanged += (sender, args) => raised.Add(args.PropertyName);

            // Setting 0 raises nothing because the value stays the same, and only 4 raises a
            // notice.
            item.PresentValue = 0;
            item.PresentValue = 4;
            // A one-name list is refused, and a second list equal in content to the first raises
            // no notice.
            item.SpecialFunctionValue = new List<string> { "only one" };
            item.SpecialFunctionValue = new List<string> { "Room", "unit" };
            item.SpecialFunctionValue = new List<string> { "Room", "unit" };

            Assert.Equal(new[] { "PresentValue", "SpecialFunctionValue" }, raised);
            Assert.Equal(new[] { "Room", "unit" }, item.SpecialFunctionValue);
        }

        [Fact]
        public void DescriptionXml_IsReadIntoTheFileModel()
        {
            // Attribute names such as start_index, high-limit, control_id and rel are the ones
            // mapped in the XML model.
            const string xml = "<ControlViewFileModel><Version app=\"1.2\" build=\"7\" />" +
                               "<ModbusTables><ModbusTable index=\"3\"><RegisterBlock start_index=\"100\" count=\"2\">" +
                               "<Register index=\"100\" text=\"10\" dataType=\"INT16\" high-limit=\"300\" control_id=\"Temperature\" />" +
                               "</RegisterBlock></ModbusTable></ModbusTables>" +
                               "<Enums><Enum name=\"enum_mode\"><EnumItem index=\"1\" name=\"20\" rel=\"r_3_101\" /></Enum></Enums>" +
                               "<Structure><MainGroup name=\"heat\" id=\"3\"><SubGroup name=\"basic\" id=\"4\"><HeadLine id=\"5\" /></SubGroup></MainGroup></Structure>" +
                               "</ControlViewFileModel>";

            var model = (ControlViewFileModel)new XmlSerializer(typeof(ControlViewFileModel)).Deserialize(new StringReader(xml));
            var empty = (ControlViewFileModel)new XmlSerializer(typeof(ControlViewFileModel)).Deserialize(new StringReader("<ControlViewFileModel />"));

            var register = model.ModbusTables.ModbusTables[0].RegisterBlocks[0].Registers[0];
            Assert.Equal(7, model.Version.Build);
            Assert.Equal(3, model.ModbusTables.ModbusTables[0].RegisterIndex);
            // Limits left out stay null and the scale stays 0.0 in the file model. The 1.0 default
            // applies only when ControlItemModel is built.
            Assert.Equal((100, 10, "300", null, 0.0), (register.Index, register.Text, register.HighLimit, register.LowLimit, register.Scale));
            Assert.Equal("r_3_101", model.Enums.Enums[0].EnumItems[0].EnumItemRelation);
            Assert.Equal(5, model.Structure.MainGroups[0].SubGroups[0].Headlines[0].TranslationId);
            // Missing sections still give empty lists, so callers can iterate without a null
            // check.
            Assert.Empty(empty.ModbusTables.ModbusTables);
            Assert.Empty(empty.Structure.MainGroups);
        }

        [Theory]
        [InlineData("de-AT", "\u0001Room 1\u0002roomunit", "Room 1", "roomunit", "roomunit_translation_de")]
        [InlineData("fr-FR", "\u0001Room 2\u0002", "Room 2", "", "_translation_en")]
        [InlineData("en-US", "Room 3", null, null, "_translation_en")]
        public void Device_NameGivesDisplayAndDescriptionName(string culture, string name, string displayName, string modulesName, string translations)
        {
            PhoneLocalize.Culture = new CultureInfo(culture);
            var device = new Device(name, "id", DeviceType.Bluetooth);

            Assert.Equal(displayName, device.DisplayName);
            Assert.Equal(modulesName, device.ModulesName);
            // With no modules name, null + "Translations" is just "Translations" in C#.
            Assert.Equal(modulesName + "Translations", device.TranslationsName);
            Assert.Equal(translations, device.LocalizedTranslationsName);
        }

        [Theory]
        [InlineData("0042", 42)]
        [InlineData("12a", int.MaxValue)]
        [InlineData(null, int.MaxValue)]
        public void Device_PinTextGivesPinOrNone(string pin, int expected)
        {
            PhoneLocalize.Culture = new CultureInfo("en-US");

            Assert.Equal(expected, new Device("unit", "id", DeviceType.TcpIp, null, pin).Pin);
        }

        /// <summary>
        /// The phone's language, as the platform reports it.
        /// </summary>
        private class PhoneLocalize : ILocalize
        {
            /// <summary>
            /// Each test sets this before building a Device. Because the class has a static
            /// constructor, the first assignment already runs the registration below.
            /// </summary>
            public static CultureInfo Culture;

            /// <summary>
            /// Forms must be started before DependencyService can take the registration.
            /// </summary>
            static PhoneLocalize()
            {
                Forms.Init(new Android.App.Activity(), null);
                DependencyService.Register<ILocalize, PhoneLocalize>();
            }

            public CultureInfo GetCurrentCultureInfo() => Culture;

            /// <summary>
            /// Does nothing, since the tests set the culture directly.
            /// </summary>
            public void SetLocale(CultureInfo ci)
            {
            }
        }
    }
}
