/*
 * Maps a coil datapoint to a boolean switch, where Value 1 is on and any other value is off.
 * Switching stores 0 or 1 on the model and writes it through ModulesService. Model PresentValue
 * changes refresh BoolValue.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using Services.Modules.Interfaces;
using RalriRa.Templates;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class SupportToggleViewModelItem : ControlViewModelItemBase
    {
        #region Life

        public SupportToggleViewModelItem()
            : this(null, -1)
        {
        }
        public SupportToggleViewModelItem(Model.ControlItems.ControlItemModel controlItem, int index = -1) : base(controlItem, index)
        {

        }
        #endregion
        #region View Binding
        public bool Enabled
        {
            // Editable only for coil datapoints.
            get { return ControlItemsModel.DatapointType == Model.Enums.ModbusDatapointType.Coils; }
        }
        public bool BoolValue
        {
            get { return Value == 1; }
            set
            {
                // Setting the current state does nothing, so re-binding the same state writes
                // nothing.
                if (Value == (value ? 1 : 0))
                    return;

                Value = value ? 1 : 0;
                ControlItemsModel.PresentValue = Value;
                ModulesService.Write(ControlItemsModel, Value);
            }
        }

        #endregion
        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals("PresentValue"))
            {
                // Updates Value directly, so the setter's write path is not taken for model-driven
                // changes.
                Value = ControlItemsModel.PresentValue;
                NotifyPropertyChanged(() => BoolValue);
            }
        }
        public override void UpdateViewValues()
        {
        }
    }
}
