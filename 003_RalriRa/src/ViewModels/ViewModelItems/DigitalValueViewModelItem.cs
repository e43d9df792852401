/*
 * Binds an on/off control item to a switch-style view. BoolValue reads true when Value is 1.
 * Setting it to a different state writes 1 or 0 through the modules service rather than changing
 * Value, so the shown state changes only when the model's PresentValue change arrives and is
 * copied into Value. An advanced timer, initialized with 3000, raises BoolValue again on each
 * elapse and is stopped once its Counter reaches 3.
 */
using System;
using System.Linq.Expressions;
using System.Timers;
using Localization.Resources;
using Model.ControlItems;
using Services.Base.Interfaces;
using Xamarin.Forms;
using RalriRa.Icons;
using RalriRa.Templates;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class DigitalValueViewModelItem : ControlViewModelItemBase
    {
        #region Members
        private readonly IAdvancedTimer _timer;

        #endregion

        #region Properties
        public bool BoolValue
        {
            // Any value other than 1 reads as off; for example, 2 gives false.
            get { return Value == 1; }
            set
            {
                // The value already shown, a device update or the view's echo of it, is not
                // written back.
                if (value == BoolValue)
                {
                    return;
                }

                // Value is left unchanged here; the shown state follows the model once its new
                // PresentValue is reported.
                ModulesService.Write(ControlItemsModel, value ? 1 : 0, 1);
            }
        }
        public FileImageSource ImageSource
        {
            get
            {
                // Index 0 selects the off image and index 1 the on image. A null image list yields
                // no image.
                var index = 0;
                if (BoolValue)
                {
                    index = 1;
                }

                return IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color)?[index];
            }
        }
        #endregion
        #region Ctor
        public DigitalValueViewModelItem() : this(null, -1)
        {
        }

        public DigitalValueViewModelItem(ControlItemModel controlItem, int index = -1) : base(controlItem, index)
        {
            ContentView = new DigitalValueControlItemView();


            _timer = DependencyService.Get<IAdvancedTimer>();
            _timer.Init(3000, true);
            _timer.TimerElapsed += TimerOnTimerElapsed;
        }



        private void TimerOnTimerElapsed(object sender, EventArgs eventArgs)
        {
            NotifyPropertyChanged(() => BoolValue);

            if (_timer != null && _timer.Counter >= 3)
            {
                _timer.Stop();
            }
        }

        protected override void ControlItemsModelOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only PresentValue changes are applied, and StopUpdateValues freezes the shown value
            // while it is set.
            if (propertyChangedEventArgs.PropertyName.Equals("PresentValue"))
            {
                if (StopUpdateValues)
                {
                    return;
                }

                Value = ControlItemsModel.PresentValue;

                // Equal to the value just taken, so the setter writes nothing back.
                BoolValue = ControlItemsModel.PresentValue == 1;
                NotifyPropertyChanged(() => StringValue);
                NotifyPropertyChanged(() => ImageSource);

                NotifyPropertyChanged(() => StringValue);
                NotifyPropertyChanged(() => BoolValue);
            }
        }

        public override void UpdateViewValues()
        {
        }

        /// <summary>
        /// Removes the base subscriptions first, then stops the timer so it no longer raises
        /// BoolValue.
        /// </summary>
        public void DisposeViewModel()
        {
            base.DisposeViewModel();
            _timer.Stop();
        }
        #endregion
    }
}
