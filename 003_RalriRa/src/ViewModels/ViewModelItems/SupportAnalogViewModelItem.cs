/*
 * Presents a numeric support value as scaled text and writes edits back through ModulesService.
 * The setter parses the text and divides it by Scale to get the raw value. It stores and writes
 * that value only when it lies within MinValue..MaxValue. Model PresentValue changes flow in
 * through the property-changed override and refresh the text.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using Services.Modules.Interfaces;
using RalriRa.Templates;
using System.Windows.Input;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class SupportAnalogViewModelItem : ControlViewModelItemBase
    {
        #region Life

        public SupportAnalogViewModelItem()
            : this(null, -1)
        {
        }

        public SupportAnalogViewModelItem(Model.ControlItems.ControlItemModel controlItem, int index = -1) : base(controlItem, index)
        {
            WriteValue = new Command(Write);
        }
        #endregion

        #region View Binding

        public ICommand WriteValue { get; }

        public bool Enabled
        {
            // Editable only for holding-register datapoints.
            get { return ControlItemsModel.DatapointType == Model.Enums.ModbusDatapointType.HoldingRegisters; }
        }

        public string Name
        {
            get { return ControlItemsModel.ObjectName; }
        }

        public bool IsBitfield
        {
            get { return ControlItemsModel.IsBitfield; }
        }
        public string SupportValue
        {
            get
            {
                // For the Ver unit, commas are replaced with dots, so a culture that formats
                // decimals with a comma still shows a dot.
                if (ControlItemsModel.Unit.Equals("Ver"))
                {
                    return (Value * ControlItemsModel.Scale).ToString().Replace(",", ".");
                }
                return (Value * ControlItemsModel.Scale).ToString();

            }
            set
            {
                if (SupportValue == value)
                    return;

                double parsedValue;
                // A failed parse leaves 0, so a zero result is accepted only when the text is
                // exactly 0. Any other text that yields 0, such as 0.0 or letters, is rejected and
                // the view is refreshed.
                double.TryParse(value, out parsedValue);
                if (parsedValue == 0 && value != "0")
                {
                    NotifyPropertyChanged("SupportValue");
                    return;
                }
                // Example: with Scale 0.5, the text 21 gives a raw value of 42. Convert.ToInt32
                // rounds to the nearest integer, and to even on halves.
                int rawValue = System.Convert.ToInt32(parsedValue / ControlItemsModel.Scale);
                {
                    if (rawValue >= MinValue && rawValue <= MaxValue)
                    {
                        Value = rawValue;
                        ControlItemsModel.PresentValue = Value;
                        Write();
                    }
                }
                // Notifies in every case, so out-of-range input snaps the view back to the stored
                // value.
                NotifyPropertyChanged("SupportValue");
            }
        }



        #endregion

        #region Command

        private void Write()
        {
            ModulesService.Write(ControlItemsModel, Value);
        }
        #endregion

        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals("PresentValue"))
            {

                // Unlike the slider, incoming model values are never suppressed here.
                Value = ControlItemsModel.PresentValue;
                NotifyPropertyChanged(() => SupportValue);
            }
        }

    }
}
