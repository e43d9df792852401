/*
 * Holds one Modbus datapoint's description and its live value for a control view, and raises
 * property-change notifications only when PresentValue or SpecialFunctionValue actually change.
 * The first constructor builds an item from a datapoint number, a type and optional grouping. The
 * second fills every field from a parsed register entry. It resolves numeric text ids through a
 * translation dictionary and fills defaults for zero scale, zero order and missing limits. When
 * the unit names a known enum or bitfield, it switches the limits and step to enum indices.
 * RestartUpdateValues only raises RestartUpdate for whoever subscribed.
 */
using CommonLib;
using CommonLib.Enums;
using CommonLib.Helper;
using CommonLib.NotifyPropertyChanged;
using Model.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using Model.ControlItems.Files;
using Model.ControlItems.Interfaces;

namespace Model.ControlItems
{
    public class ControlItemModel : NotifyPropertyChangedBase, IControlItemModel
    {
        private readonly ControlTypes _controlType;
        private int _presentValue;
        private string _unit;


        public event EventHandler RestartUpdate;

        public ControlTypes ControlType => _controlType;

        public int DatapointNumber { get; }
        public ModbusDatapointType DatapointType { get; }
        public string ObjectName { get; set; }

        public string Unit
        {
            set => _unit = value;
            // The setter keeps the raw unit text, but enum items report an empty unit, so a key
            // such as "enum_mode" is never shown as a unit.
            get => HasEnumValue ? string.Empty : _unit;
        }

        public string MaxValue { set; get; }
        public string MinValue { set; get; }

        public int PresentValue
        {
            get => _presentValue;
            set
            {
                // Equal values return early without notifying, so writing the same polled value
                // again raises no event.
                if (object.Equals(_presentValue, value))
                    return;

                _presentValue = value;
                NotifyPropertyChanged();
            }
        }

        public List<string> SpecialFunctionValue
        {
            get => _specialFunctionValue;
            set
            {
                // Only lists of exactly two entries are accepted; null or any other length is
                // dropped silently. If the stored list is not two long (it starts empty), the new
                // one is taken without comparison. Otherwise a change is raised only when either
                // entry differs. The caller's list instance is stored, not a copy.
                if (value?.Count != 2) return;
                if (_specialFunctionValue?.Count != 2)
                {
                    _specialFunctionValue = value;
                    NotifyPropertyChanged();
                    return;
                }

                if (object.Equals(_specialFunctionValue[0], value[0]) && object.Equals(_specialFunctionValue[1], value[1]))
                    return;

                _specialFunctionValue = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsSet { get; set; }
        /// <summary>
        /// The first constructor keeps this default of 1; the second replaces a file scale of 0
        /// with 1.
        /// </summary>
        public double Scale { get; set; } = 1;
        public string IconName { get; }
        public string StepSize { get; }
        public bool HasEnumValue { get; }
        public bool IsBitfield { get; }
        public KeyValuePair<string, List<EnumNumberText>> MyEnum { get; }
        public Type DataType { get; }
        public bool IsActive { get; set; } = true;

        public List<string> MainGroup { set; get; }
        public List<string> SubGroup { set; get; }
        public List<string> Headline { set; get; }
        public int SupportOrder { set; get; }
        public int Order { set; get; }
        public int IsActiveDp { set; get; }
        public string Color { set; get; }
        public string Group { get; set; }
        public string Reference { get; }

        public int DefaultValue { get; }

        public ControlItemModel(int datapointNumber, ModbusDatapointType datapointType, List<string> mainGroup = null, List<string> subGroup = null,
            List<string> headline = null, string name = null, int supportOrder = 0, int order = 0)
        {
            DatapointNumber = datapointNumber;
            DatapointType = datapointType;
            MainGroup = mainGroup;
            SubGroup = subGroup;
            Headline = headline;
            SupportOrder = supportOrder;
            Order = order;
            ObjectName = name;
        }

        public ControlItemModel(RegisterFileContent moduleContent, int registerType, IEnumerable<KeyValuePair<string, List<EnumNumberText>>> enums,
            Dictionary<int, string> translations)
        {
            Group = moduleContent.Group;
            // Each grouping attribute is a semicolon-separated list of translation ids. For
            // example, "12;40" with only 12 translated gives [text of 12, ""]. A non-numeric or
            // empty entry makes int.Parse throw, and a null attribute gives a one-element list
            // holding an empty string.
            MainGroup = moduleContent.MainGroup?.Split(';').Select(x => translations.ContainsKey(int.Parse(x)) ?  translations[int.Parse(x)] : string.Empty).ToList() ?? new List<string>() {string.Empty};
            SubGroup = moduleContent.SubGroup?.Split(';').Select(x => translations.ContainsKey(int.Parse(x)) ? translations[int.Parse(x)] : string.Empty).ToList() ?? new List<string>() { string.Empty };
            Headline = moduleContent.Headline?.Split(';').Select(x => translations.ContainsKey(int.Parse(x)) ? translations[int.Parse(x)] : string.Empty).ToList() ?? new List<string>() { string.Empty };
            // An absent order attribute deserializes to 0 and is turned into int.MaxValue, so an
            // unset order compares as the largest value.
            SupportOrder = moduleContent.SupportOrder == 0 ? int.MaxValue : moduleContent.SupportOrder;
            Order = moduleContent.Order == 0 ? int.MaxValue : moduleContent.Order;
            IsActiveDp = moduleContent.IsActiveDp;
            Color = moduleContent.Color;

            Scale = moduleContent.Scale;
            // A missing scale attribute deserializes to 0.0, and that is replaced with 1.0.
            if (Scale == 0.0)
                Scale = 1.0;
            DatapointNumber = moduleContent.Index;
            DatapointType = (ModbusDatapointType)registerType;
            ObjectName = translations.ContainsKey(moduleContent.Text) ? translations[moduleContent.Text] : string.Empty;
            _unit = moduleContent.Unit ?? string.Empty;

            DataType = DataTypes.GetType(moduleContent.DataType);
            MaxValue = moduleContent.HighLimit;
            MinValue = moduleContent.LowLimit;
            Reference = moduleContent.Reference;
            DefaultValue = moduleContent.DefaultValue;
            // Defaults apply only when the high limit is empty, and then MinValue is overwritten
            // even if the file gave one. short gives -32768..32767, ushort gives 0..65535, and any
            // other type gives 0..1.
            if (string.IsNullOrEmpty(MaxValue))
            {
                if (DataType == typeof(short))
                {
                    MinValue = short.MinValue.ToString();
                    MaxValue = short.MaxValue.ToString();
                }
                else if (DataType == typeof(ushort))
                {
                    MinValue = ushort.MinValue.ToString();
                    MaxValue = ushort.MaxValue.ToString();
                }
                else
                {
                    MinValue = 0.ToString();
                    MaxValue = 1.ToString();
                }
            }
            IconName = moduleContent.IconName;
            StepSize = moduleContent.StepSize;
            // An empty or missing step size becomes "1".
            if (string.IsNullOrEmpty(StepSize))
                StepSize = "1";

            // On a failed parse, Enum.TryParse sets _controlType to the default ControlTypes value
            // instead of throwing.
            Enum.TryParse(moduleContent.ControlId, out _controlType);

            // Only the unit text before the first underscore is compared, so "enum_mode" sets
            // HasEnumValue, and a "bitfielt_" prefix sets IsBitfield.
            HasEnumValue = _unit.Split('_').First() == "enum";
            IsBitfield = _unit.Split('_').First() == "bitfielt";

            // The enum is matched by the full unit key, and with duplicate keys the first match
            // wins. For a 4-entry enum the limits become "0".."3" with step "1". When no key
            // matches, MyEnum stays default and the limits set above remain.
            if ((HasEnumValue || IsBitfield) && enums.Any(x => x.Key == _unit))
            {
                MyEnum = enums.First(x => x.Key == _unit);
                StepSize = 1.ToString();
                MinValue = 0.ToString();
                MaxValue = (MyEnum.Value.Count - 1).ToString();
            }
        }

        public void RestartUpdateValues()
        {
            // Listeners receive null event arguments.
            RestartUpdate?.Invoke(this, null);
        }

        /// <summary>
        /// The list starts empty rather than null, so the first valid two-entry assignment always
        /// stores and notifies.
        /// </summary>
        private List<string> _specialFunctionValue = new List<string>();
    }
}
