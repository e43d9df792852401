/*
 * Backs a slider control item that mirrors the model's PresentValue and writes user changes back
 * through ModulesService after a short quiet period. A user move sets StopUpdateValues, so
 * incoming model values are ignored until the model raises RestartUpdate. Each move schedules a
 * delayed write, and only the last move of a burst actually writes. The icon switches between two
 * images depending on whether the value sits at MinValue.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using RalriRa.Icons;
using RalriRa.Templates;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class SliderViewModelItem : ControlViewModelItemBase
    {
        #region Life

        /// <summary>
        /// Counts pending delayed writes; only the task that brings it back to zero writes.
        /// </summary>
        private int _taskCounter;
        /// <summary>
        /// 0 when Value equals MinValue, otherwise 1; it selects the image from the multiple-image
        /// icon set.
        /// </summary>
        private int _imageIndex;
        public SliderViewModelItem()
            : this(null, -1)
        {
        }

        public SliderViewModelItem(Model.ControlItems.ControlItemModel controlItem, int index = -1)
            : base(controlItem, index)
        {
            ContentView = new SliderControlItemtemView();
            Index = index;
            // RestartUpdate clears StopUpdateValues, so model values flow in again after a user
            // edit.
            ControlItemsModel.RestartUpdate += ControlItemOnRestartUpdate;
            _imageIndex = Value == MinValue ? 0 : 1;
        }

        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals("PresentValue"))
            {
                // While a user edit is pending, model values are skipped so they cannot overwrite
                // the slider position.
                if (StopUpdateValues)
                    return;

                // Set past the SliderValue setter, which takes a value as the user's and writes it.
                Value = ControlItemsModel.PresentValue;
                _imageIndex = Value == MinValue ? 0 : 1;
                NotifyPropertyChanged(() => SliderValue);
                NotifyPropertyChanged(() => StringValue);
                NotifyPropertyChanged(() => ImageSource);
            }
        }

        public override void UpdateViewValues()
        {
        }
        #endregion
        #region View Binding
        public FileImageSource ImageSource
        {
            get
            {
                // Uses the indexed image when the icon has multiple images; when that lookup
                // yields null, it falls back to the single image.
                return IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color)?[_imageIndex] ?? IconNames.GetSingleFileImageSource(ControlItemsModel.IconName, ControlItemsModel.Color);
            }
        }
        public int SliderSteps
        {
            get
            {
                return StepSize;
            }
        }
        public int SliderValue
        {
            get { return Value; }
            set
            {
                // A value of 1 is rejected: the view snaps back to the current value.
                if (value == 1)
                {
                    NotifyPropertyChanged("SliderValue");
                    return;

                }
                // An equal value still raises a notification so the view re-reads the bound value,
                // but nothing is written.
                if (value.Equals(Value))
                {
                    NotifyPropertyChanged("SliderValue");
                    return;
                }
                // Blocks model updates until RestartUpdate, then schedules the delayed write.
                StopUpdateValues = true;
                Value = value;

                InitWritingSliderValue();
                NotifyPropertyChanged("SliderValue");


                NotifyPropertyChanged(() => StringValue);
                // The icon notification is raised only when the value moves onto or off MinValue.
                if (_imageIndex != (Value == MinValue ? 0 : 1))
                {
                    _imageIndex = Value == MinValue ? 0 : 1;
                    NotifyPropertyChanged(() => ImageSource);
                }
            }
        }

        private void InitWritingSliderValue()
        {
            Interlocked.Increment(ref _taskCounter);
            new Task(WriteAfterDelayTask).Start();
        }

        /// <summary>
        /// Example: moves at 0, 100 and 200 ms raise the counter to 3. The first two tasks
        /// decrement to 2 and 1 and return, and the third writes the latest Value 300 ms after the
        /// last move.
        /// </summary>
        private async void WriteAfterDelayTask()
        {
            await Task.Delay(300);

            if (Interlocked.Decrement(ref _taskCounter) != 0)
            {
                return;
            }
            ModulesService.Write(ControlItemsModel, Value);
        }

        #endregion

        private void ControlItemOnRestartUpdate(object sender, System.EventArgs eventArgs)
        {
            StopUpdateValues = false;
        }
    }
}
