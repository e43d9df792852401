/*
 * Base row view model for a control item. It wraps a ControlItemModel and derives display values
 * from it: range, step, formatted text, colors and writability. Textual limits are read either as
 * integers or as references shaped "r_<type>_<number>", which resolve to another datapoint's
 * present value in the modules service's complete list. The constructor subscribes to the modules
 * service's state changes and to property changes of the item and of its referenced items.
 * Subclasses react by overriding ControlItemsModelOnPropertyChanged, and DisposeViewModel removes
 * all these subscriptions.
 */
using Services.Modules.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Localization.Resources;
using Model.ControlItems;
using Model.Enums;
using Plugin.BLE.Abstractions.Contracts;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using Services.Base.Interfaces;
using Services.Devices.Interfaces;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.Templates;
using RalriRa.ViewModels.Dialogs;
using Xamarin.Forms;
using Device = Model.Helper.Device;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class ControlViewModelItemBase : ViewModelViewCellBase
    {
        #region Members

        /// <summary>
        /// A plain field, so assigning it raises no change notification. Subclasses copy
        /// PresentValue into it and must announce StringValue themselves.
        /// </summary>
        public int Value;

        #endregion
        #region Properties

        public bool IsWritable
        {
            get
            {
                // Coils and holding registers count as writable; all other types
                // are read-only.
                return ControlItemsModel.DatapointType == ModbusDatapointType.Coils ||
                       ControlItemsModel.DatapointType == ModbusDatapointType.HoldingRegisters;
            }
        }

        public bool IsReadonly => !IsWritable;
        public ControlItemModel ControlItemsModel { get; }
        public ContentView ContentView { get; protected set; }

        public IModulesService ModulesService { get; }

        /// <summary>
        /// Falls back to DigitalValue when there is no model, as with the parameterless subclass
        /// constructor that passes null.
        /// </summary>
        public ControlTypes ControlType => ControlItemsModel?.ControlType ?? ControlTypes.DigitalValue;

        public Color TextColor => ItemColors.GetListItemTextColor(ControlItemsModel?.Color);
        public Color TopTextColor => ItemColors.GetListItemTopTextColor(ControlItemsModel?.Color);

        public Color BackGroundColor => ItemColors.GetListItemBackGroundColor(ControlItemsModel?.Color);
        public Color TopBackGroundColor => ItemColors.GetListItemTopBackGroundColor(ControlItemsModel?.Color);

        public string Reference => ControlItemsModel.Reference;

        public List<ControlItemModel> ReferenceControlItemModels { get; set; }

        public int MaxValue
        {
            get
            {
                int maxValue;
                // A literal integer wins. Any other text goes through GetValueFromDpReference, and
                // 100 is used when it is null or cannot be resolved.
                if (int.TryParse(ControlItemsModel.MaxValue, out maxValue))
                {
                    return maxValue;
                }

                return GetValueFromDpReference(ControlItemsModel.MaxValue, 100);
            }
        }

        public int MinValue
        {
            get
            {
                int result;
                if (int.TryParse(ControlItemsModel.MinValue, out result))
                {
                    return result;
                }

                // Unlike the maximum, a non-numeric minimum is not resolved as a reference. Null
                // or empty mirrors the maximum, so a max of 50 gives a min of -50; any other text
                // gives 0.
                if (string.IsNullOrEmpty(ControlItemsModel.MinValue))
                {
                    return MaxValue * (-1);
                }

                return 0;
            }
        }

        public string StringValue
        {
            get
            {
                // Support mode shows the scaled raw value with three decimals and skips enum text
                // and unit. For example, Value 215 with Scale 0.1 gives "21.500", while normal
                // mode gives "21.5" plus a space and the unit. The decimal separator follows the
                // current culture.
                if (ModulesService.IsSupportMode)
                {
                    return string.Format("{0:0.000}", Value * ControlItemsModel.Scale);
                }

                if (ControlItemsModel.HasEnumValue && ControlItemsModel.MyEnum.Value != null)
                {
                    // Looks up the entry by its Number, not its position. When no entry matches,
                    // the fixed fallback text is returned.
                    return ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value)?.Text ?? "kein Text";
                }

                return string.Format("{0:0.0}", Value * ControlItemsModel.Scale) + " " + ControlItemsModel.Unit;
            }
        }

        public int StepSize
        {
            get
            {
                int result;
                if (int.TryParse(ControlItemsModel.StepSize, out result))
                {
                    return result;
                }

                // Same resolution as MaxValue, with 1 as the default step.
                return GetValueFromDpReference(ControlItemsModel.StepSize, 1);
            }
        }

        public int Index { get; set; }

        public int DatapointNumber => ControlItemsModel.DatapointNumber;

        public ModbusDatapointType DatapointType => ControlItemsModel.DatapointType;

        public bool StopUpdateValues { get; set; }
        #endregion
        #region Ctor

        public string Label => ControlItemsModel?.ObjectName;

        /// <summary>
        /// The service subscription happens before the null check. A null item therefore leaves
        /// Value at 0 and ReferenceControlItemModels null, which DisposeViewModel tolerates.
        /// </summary>
        public ControlViewModelItemBase(ControlItemModel controlItem, int index)
        {
            ControlItemsModel = controlItem;

            Index = index;

            ModulesService = NinjectHelper.Get<IModulesService>();

            if (ModulesService != null)
            {
                ModulesService.StateChanged += ModulesServiceStateChanged;
            }

            if (ControlItemsModel == null)
            {
                return;
            }

            Value = controlItem.PresentValue;

            ControlItemsModel.PropertyChanged += ControlItemsModelOnPropertyChanged;

            ReferenceControlItemModels = ModulesService.GetControlItemModelsFromReference(ControlItemsModel.Reference);

            // The referenced items share the item's handler, so a change in a limit or step
            // datapoint also reaches the subclass.
            foreach (var referenceControlItemModel in ReferenceControlItemModels)
            {
                referenceControlItemModel.PropertyChanged += ControlItemsModelOnPropertyChanged;
            }
        }
        #endregion
        #region Eigene Methoden

        protected virtual void ControlItemsModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        private void ModulesServiceStateChanged(Services.Modules.Enums.ModulesServiceStates moduleServiceState)
        {
        }

        public virtual void UpdateViewValues()
        {
        }

        /// <summary>
        /// The four colors are computed from the model's Color, so callers invoke this after that
        /// color changes.
        /// </summary>
        public void UpdateColors()
        {
            NotifyPropertyChanged(() => TextColor);
            NotifyPropertyChanged(() => TopTextColor);
            NotifyPropertyChanged(() => BackGroundColor);
            NotifyPropertyChanged(() => TopBackGroundColor);
        }

        /// <summary>
        /// Reverses every constructor subscription, with each step guarded so a row built without a
        /// model can still be disposed.
        /// </summary>
        public override void DisposeViewModel()
        {
            if (ModulesService != null)
            {
                ModulesService.StateChanged -= ModulesServiceStateChanged;
            }

            if (ControlItemsModel != null)
            {
                ControlItemsModel.PropertyChanged -= ControlItemsModelOnPropertyChanged;
            }

            if (ReferenceControlItemModels == null)
            {
                return;
            }

            foreach (var controlItemModel in ReferenceControlItemModels)
            {
                if (controlItemModel != null)
                {
                    controlItemModel.PropertyChanged -= ControlItemsModelOnPropertyChanged;
                }
            }
        }

        /// <summary>
        /// Only support analog rows open the bit-field dialog; editing in it is allowed only for
        /// holding registers.
        /// </summary>
        public async void CallBitfieldButtonClicked()
        {
            if (!(this is SupportAnalogViewModelItem itemViewModel))
            {
                return;
            }

            var bitFieldDialogViewModel = new BitFieldDialogViewModel(new BitFieldDialog(), false,
                itemViewModel, ControlItemsModel.DatapointType == ModbusDatapointType.HoldingRegisters);
            await bitFieldDialogViewModel.Show();
        }

        public virtual void CallItemClicked()
        {
            // The toast shows the name, the scaled default and the unit; bit fields get no unit.
            // For example, a DefaultValue of 200 with Scale 0.5 shows 100.
            DependencyService.Get<IToastHelper>().LongAlert(
                ControlItemsModel.ObjectName + Environment.NewLine + Resources.DefaultValue + ": " +
                (ControlItemsModel.DefaultValue * ControlItemsModel.Scale) +
                (ControlItemsModel.IsBitfield ? string.Empty : " " + ControlItemsModel.Unit));
        }

        /// <summary>
        /// Splits the reference on '_'. For "r_3_12" it returns the PresentValue of the first item
        /// in CompleteModulesList whose DatapointType as int is 3 and whose DatapointNumber is 12.
        /// A prefix other than "r", non-integer parts or no match all yield defaultValue.
        /// </summary>
        protected int GetValueFromDpReference(string dpReference, int defaultValue)
        {
            if (dpReference == null)
            {
                return defaultValue;
            }

            var values = dpReference.Split('_');

            if (values[0] == "r")
            {
                if (int.TryParse(values[1], out var dpType) &&
                    int.TryParse(values[2], out var registerNumber))
                {
                    return ModulesService.CompleteModulesList.FirstOrDefault(x =>
                        (int)x.DatapointType == dpType && x.DatapointNumber == registerNumber)?.PresentValue ?? defaultValue;
                }

                return defaultValue;
            }

            return defaultValue;
        }
        #endregion
    }
}
