/*
 * Binds an enum-valued datapoint to a picker. The items come from the model's MyEnum list, and the
 * selection maps to Value by enum number. A user selection updates the model and writes through
 * ModulesService. A model PresentValue change updates the selection without writing, and
 * _changedByCallback tells the two paths apart. Selecting an entry when any enum entry has a
 * relation also fires a header click. UpdateGroupsByEnums moves related items into or out of this
 * item's groups and recurses into related multistate items.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using CommonLib.Helper;
using RalriRa.Templates;
using System;
using RalriRa.Colors;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class SupportMultistateViewModelItem : ControlViewModelItemBase
    {
        #region Life

        /// <summary>
        /// Last selection assigned through the setter; it is compared by reference to skip repeated
        /// sets.
        /// </summary>
        private EnumNumberText _selectedItem;
        /// <summary>
        /// Set when a model update drives the next selection change, so that change is not written
        /// back.
        /// </summary>
        bool _changedByCallback;

        public SupportMultistateViewModelItem()
            : this(null, -1)
        {
        }

        public SupportMultistateViewModelItem(Model.ControlItems.ControlItemModel controlItem, int index = -1) : base(controlItem, index)
        {
            ContentView = new MultistateItemView();
            ControlItemsModel.RestartUpdate += ControlItemOnRestartUpdate;
            // Starts on the entry matching Value, or on the first entry when none matches; MyEnum
            // must be non-null at this point.
            _selectedItem = ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value) ??
                          ControlItemsModel.MyEnum.Value.FirstOrDefault();
            EnumValues = ControlItemsModel.MyEnum.Value;
        }
        #endregion
        public override void CallItemClicked()
        {
            Services.Base.Interfaces.IToastHelper toastHelper = DependencyService.Get<Services.Base.Interfaces.IToastHelper>();
            // The default value, scaled, is used as a position in EnumValues. Example:
            // DefaultValue 2 with Scale 1 shows the text of EnumValues[2] when at least three
            // entries exist, otherwise the bare number 2.
            int defaultValue = (int)(ControlItemsModel.DefaultValue * ControlItemsModel.Scale);
            if (EnumValues.Count > defaultValue)
                toastHelper.LongAlert(ControlItemsModel.ObjectName + System.Environment.NewLine + Localization.Resources.Resources.DefaultValue + ": " + EnumValues[defaultValue].Text);
            else
                toastHelper.LongAlert(ControlItemsModel.ObjectName + System.Environment.NewLine + Localization.Resources.Resources.DefaultValue + ": " + defaultValue);
        }
        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals("PresentValue"))
            {
                if (StopUpdateValues)
                    return;
                // Nothing to do when the model already holds the selected number.
                if (ControlItemsModel.PresentValue == SelectedItem?.Number)
                    return;
                // The flag is read and cleared in the SelectedItem setter, so the setter call that
                // follows this update skips the device write.
                _changedByCallback = true;
                Value = ControlItemsModel.PresentValue;
                NotifyPropertyChanged(() => SelectedItem);
            }
        }

        public override void UpdateViewValues()
        {
        }

        #region View Binding
        public Color PickerTextColor
        {
            get
            {
                // iOS always uses black picker text; other platforms take the list-item color for
                // the model's color.
                if (Device.RuntimePlatform == Device.iOS)
                    return Color.Black;
                return ItemColors.GetListItemTextColor(ControlItemsModel?.Color);
            }
        }

        public bool Enabled
        {
            get
            {
                var model = ControlItemsModel;
                if (model == null)
                    return false;
                return model.DatapointType == Model.Enums.ModbusDatapointType.HoldingRegisters;
            }
        }

        public EnumNumberText SelectedItem
        {
            get
            {
                // Looks up by Value instead of returning _selectedItem, so a value changed from
                // the model shows the matching entry, or null if none matches.
                return ControlItemsModel.MyEnum.Value.FirstOrDefault(x => x.Number == Value);
            }
            set
            {
                // Null selections and re-selecting the same entry are ignored.
                if (_selectedItem == value || value == null)
                    return;

                _selectedItem = value;
                Value = _selectedItem.Number;
                ControlItemsModel.PresentValue = Value;
                // If any entry carries a relation, the selection announces Label as a clicked
                // header.
                if (EnumValues.Any(x => !string.IsNullOrEmpty(x.Relation)))
                    ModulesService.InvokeHeaderClicked(Label);
                NotifyPropertyChanged("SelectedItem");
                // A selection caused by a model update stops here and skips the write.
                if (_changedByCallback)
                {
                    _changedByCallback = false;
                    return;
                }
                ModulesService.Write(ControlItemsModel, _selectedItem.Number);
            }
        }

        public List<EnumNumberText> EnumValues { get; }
        #endregion

        #region Command

        /// <summary>
        /// For each entry with a Relation, the first model it references is handled by comparing
        /// relations. If the relation equals the selected entry's relation, the model takes this
        /// item's MainGroup, SubGroup and Headline. Otherwise its group lists are replaced with
        /// empty ones. A related model that has enum values then repeats this through its own item
        /// found in items.
        /// </summary>
        public void UpdateGroupsByEnums(List<ControlViewModelItemBase> items)
        {
            foreach (var item in EnumValues)
            {
                if (!string.IsNullOrEmpty(item.Relation))
                {
                    Model.ControlItems.ControlItemModel model;
                    if (item.Relation == _selectedItem.Relation)
                    {
                        model = ModulesService.GetControlItemModelsFromReference(item.Relation)?.FirstOrDefault();
                        if (model != null)
                        {
                            model.MainGroup = ControlItemsModel.MainGroup;
                            model.SubGroup = ControlItemsModel.SubGroup;
                            model.Headline = ControlItemsModel.Headline;
                        }
                    }
                    else
                    {
                        model = ModulesService.GetControlItemModelsFromReference(item.Relation)?.FirstOrDefault();
                        if (model != null)
                        {
                            // Empty lists clear every group assignment of the related model.
                            model.MainGroup = new List<string>();
                            model.SubGroup = new List<string>();
                            model.Headline = new List<string>();
                        }
                    }
                    if (model?.HasEnumValue ?? false)
                    {
                        // Recursion follows relation chains and stops where a related model has no
                        // enum values or no matching multistate item in items.
                        var viewModelItem = items.FirstOrDefault(x => x.ControlItemsModel == model) as SupportMultistateViewModelItem;
                        viewModelItem?.UpdateGroupsByEnums(items);
                    }
                }
            }
        }


        #endregion
        private void ControlItemOnRestartUpdate(object sender, System.EventArgs eventArgs)
        {
            StopUpdateValues = false;
        }
    }
}
