/*
 * Shows one bit of a control item's integer value as a row. The bit number picks both the row's
 * label from the item's enum entries and the mask that is tested against the item's present value.
 * The caller runs UpdateValue after the present value changes; it re-reads the bit and refreshes
 * the color.
 */
using Localization.Resources;
using Model.ControlItems;
using Model.Enums;
using Plugin.BLE.Abstractions.Contracts;
using System;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using Services.Base.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Interfaces;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.Templates;
using Xamarin.Forms;
using Device = Model.Helper.Device;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class BitfieldItemViewModel : ViewModelViewCellBase
    {
        private readonly int _bitMask;
        private readonly ControlItemModel _itemModel;

        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                NotifyPropertyChanged(nameof(IsActive));
            }
        }

        public string Label { get; }
        public int BitNumber { get; }
        public bool IsEditable { get; }

        public bool IsNotEditable => !IsEditable;

        /// <summary>
        /// Computed from IsActive: red when the bit is set, green when it is clear. The IsActive
        /// setter raises only its own name, so this property needs its own notification.
        /// </summary>
        public Color ItemColor => IsActive ? Color.Red : Color.Green;

        public BitfieldItemViewModel(ControlItemModel itemModel, int number)
        {
            BitNumber = number;

            // Indexes the enum list by position, not by entry Number, so number must lie within
            // the list.
            Label = itemModel.MyEnum.Value[number].Text;
            _itemModel = itemModel;

            // Only holding registers are editable; other types show bits read-only.
            IsEditable = _itemModel.DatapointType == ModbusDatapointType.HoldingRegisters;

            // The mask is 2^BitNumber, cast from Math.Pow's double. For example, bit 3 gives 8,
            // and a present value of 10 (binary 1010) masked with 8 equals 8, so the bit reads as
            // active.
            _bitMask = (int)Math.Pow(2, BitNumber);
            IsActive = (_itemModel.PresentValue & _bitMask) == _bitMask;
        }

        public void UpdateValue()
        {
            IsActive = (_itemModel.PresentValue & _bitMask) == _bitMask;
            // The color depends on IsActive but isn't announced by its setter, so it is raised
            // here.
            NotifyPropertyChanged(() => ItemColor);
        }
    }
}
