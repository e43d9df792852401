/*
 * Drives a popup that shows one row per enum entry of a bitfield item and writes the chosen rows
 * back as one integer. The constructor subscribes to the item's control model so that every
 * PresentValue change refreshes each row. It then builds the commands and the row list. The write
 * command packs the active rows into a value and writes it through the modules service, but only
 * for holding registers. It then closes through the base OK command, while cancel goes through the
 * base cancel command.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CommonLib.Dialogs;
using CommonLib.Helper.NinjectHelper;
using Model.Enums;
using Rg.Plugins.Popup.Pages;
using Services.Modules.Interfaces;
using RalriRa.ViewModels.ViewModelItems;
using Xamarin.Forms;
using static System.Math;

namespace RalriRa.ViewModels.Dialogs
{
    public class BitFieldDialogViewModel : BaseDialogViewModel
    {
        #region Properties

        private readonly IModulesService _modulesService;

        public SupportAnalogViewModelItem Item { get; set; }

        public string ItemLabel => Item?.Name;

        public List<BitfieldItemViewModel> ItemsEnum { get; private set; }

        public ICommand WriteBitfield { get; private set; }

        public ICommand CancelBitfield { get; private set; }

        private bool _showAbortButton;
        public bool ShowAbortButton
        {
            get => _showAbortButton;
            set
            {
                _showAbortButton = value;
                NotifyPropertyChanged();
            }
        }

        #endregion

        #region Constructor

        public BitFieldDialogViewModel(PopupPage page, bool closeWhenBackgroundIsClicked, SupportAnalogViewModelItem item, bool showAbortButton) : base(page, closeWhenBackgroundIsClicked)
        {
            _modulesService = NinjectHelper.Get<IModulesService>();
            Item = item;
            if (Item != null)
            {
                // The handler is attached only when an item is passed. It keeps the rows in step
                // with the device value while the dialog is open.
                Item.ControlItemsModel.PropertyChanged += ItemOnPropertyChanged;
            }
            ShowAbortButton = showAbortButton;
            InitCommands();
            InitNewCurrentItemsList();
        }

        private void ItemOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (propertyChangedEventArgs.PropertyName)
            {
                case nameof(Item.ControlItemsModel.PresentValue):
                    UpdateCurrentItemsList();
                    break;
            }
        }
        #endregion

        #region Private methods

        private void InitCommands()
        {
            CancelBitfield = new Command(DoCancelBitfield);
            WriteBitfield = new Command(DoWriteBitfield);

            NotifyPropertyChanged(() => WriteBitfield);
            NotifyPropertyChanged(() => CancelBitfield);
        }


        private void DoWriteBitfield()
        {
            // Other datapoint types skip the write and go straight to closing the dialog.
            if (Item.ControlItemsModel.DatapointType == ModbusDatapointType.HoldingRegisters)
            {
                var bitValue = 0;
                for (var i = 0; i < ItemsEnum.Count; i++)
                {
                    if (ItemsEnum[i].IsActive)
                    {
                        // Row i stands for bit i, so with rows 0 and 2 active the written value is
                        // 1 + 4 = 5.
                        bitValue += (int) Pow(2, i);
                    }
                }

                _modulesService.Write(Item.ControlItemsModel, bitValue,1);
            }

            OkCommand.Execute(null);
        }

        private void DoCancelBitfield()
        {
            CancelCommand.Execute(null);
        }

        private void InitNewCurrentItemsList()
        {
            // With no item, or an item that is not a bitfield, ItemsEnum stays null and no rows
            // are shown.
            if (Item == null || !Item.IsBitfield)
            {
                return;
            }

            ItemsEnum = new List<BitfieldItemViewModel>();

            // There is one row per entry of the enum value list. Each row gets its index, so it
            // maps to the bit of the same position.
            for (var i = 0; i < Item.ControlItemsModel.MyEnum.Value.Count; i++)
            {
                ItemsEnum.Add( new BitfieldItemViewModel(Item.ControlItemsModel,i));
            }

            NotifyPropertyChanged(() => ItemsEnum);
        }

        private void UpdateCurrentItemsList()
        {
            // Each row rereads its own bit from the control model. The list itself is not rebuilt.
            foreach (BitfieldItemViewModel model in ItemsEnum)
            {
                model.UpdateValue();
            }
        }

        #endregion
    }
}
