/*
 * Holds a list-of-strings special-function value on the model and writes it through ModulesService
 * with the fixed arguments 0 and 1. The setter stores a new, non-empty list on the model and then
 * writes it. The property-changed override routes model changes through that same setter before
 * notifying the view.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using RalriRa.Icons;
using System.Windows.Input;
using RalriRa.Templates;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class SupportSpecialViewModelItem : ControlViewModelItemBase
    {
        #region Life

        public SupportSpecialViewModelItem()
            : this(null, -1)
        {
        }

        public SupportSpecialViewModelItem(Model.ControlItems.ControlItemModel controlItem, int index = -1) : base(controlItem, index)
        {
            WriteValue = new Command(Write);
            // An empty list fails the setter's Any check, so construction neither stores nor
            // writes anything.
            SupportValue = new List<string>();
        }
        #endregion

        #region View Binding

        public ICommand WriteValue { get; }

        public List<string> SupportValue
        {
            get { return ControlItemsModel.SpecialFunctionValue; }
            set
            {
                // Equality is by reference, so a different list holding the same strings is still
                // stored and written.
                if (SupportValue == value || !value.Any())
                    return;
                ControlItemsModel.SpecialFunctionValue = value;
                Write();
                NotifyPropertyChanged("SupportValue");
            }
        }



        #endregion

        #region Command

        private void Write()
        {
            // Writes whatever list the model currently holds.
            ModulesService.Write(ControlItemsModel, 0, 1, SupportValue);
        }
        #endregion

        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals("SpecialFunctionValue"))
            {
                SupportValue = ControlItemsModel.SpecialFunctionValue;
                NotifyPropertyChanged(() => SupportValue);
            }
        }

    }
}
