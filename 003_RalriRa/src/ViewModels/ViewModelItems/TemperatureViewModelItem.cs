/*
 * Backs a temperature set point whose up and down buttons step Value by StepSize, clamped to
 * MinValue..MaxValue, and write the result after a 500 ms quiet period. The constructor also loads
 * the models named by the model's Reference. With at least three of them, the third one's
 * PresentValue decides whether stepping is allowed and which value is shown. A user step sets
 * StopUpdateValues, so model updates are ignored until the model raises RestartUpdate.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RalriRa.Icons;
using Services.Modules.Interfaces;
using RalriRa.Templates;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class TemperatureViewModelItem : ControlViewModelItemBase
    {
        #region Life

        /// <summary>
        /// Number of pending delayed writes; only the last one of a burst writes.
        /// </summary>
        private int _taskCounter;

        public TemperatureViewModelItem()
            : this(null, -1)
        {
        }

        public TemperatureViewModelItem(Model.ControlItems.ControlItemModel controlItem, int index = -1)
            : base(controlItem, index)
        {
            ContentView = new TemperatureItemView();
            RaiseValueCommand = new Command(OnRaiseValue);
            ReduceValueCommand = new Command(OnReduceValue);
            ControlItemsModel.RestartUpdate += ControlItemOnRestartUpdate;
            // Resolved once at construction, and indexed below at positions 0, 1 and 2.
            ReferenceControlItemModels = ModulesService.GetControlItemModelsFromReference(ControlItemsModel.Reference);
        }


        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (propertyChangedEventArgs.PropertyName.Equals("PresentValue"))
            {
                // Model values are skipped while a step is pending, so they cannot overwrite the
                // user's value.
                if (StopUpdateValues)
                    return;
                Value = ControlItemsModel.PresentValue;
                NotifyPropertyChanged(() => StringValue);

                NotifyPropertyChanged(() => UpOpacity);
                NotifyPropertyChanged(() => ImageSource);
                NotifyPropertyChanged(() => DownOpacity);
            }
        }
        #endregion
        #region View Binding
        public ICommand RaiseValueCommand { get; }
        public ICommand ReduceValueCommand { get; }
        public FileImageSource ImageSource
        {
            get
            {
                return IconNames.GetSingleFileImageSource(ControlItemsModel.IconName, ControlItemsModel.Color);
            }
        }

        public FileImageSource UpButtonImageSource
        {
            get
            {
                return
                    IconNames.GetSingleFileImageSource("Up", ControlItemsModel.Color);
            }
        }

        public FileImageSource DownButtonImageSource
        {
            get
            {
                return
                    IconNames.GetSingleFileImageSource("Down", ControlItemsModel.Color);
            }
        }

        public double UpOpacity
        {
            get
            {
                // Dims the up button at the maximum, and also whenever a third reference exists
                // whose PresentValue is not 2, which is the state in which the step commands do
                // nothing.
                if (Value >= MaxValue)
                {
                    return 0.25;
                }
                if (ReferenceControlItemModels.Count > 2 && ReferenceControlItemModels[2].PresentValue != 2)
                    return 0.25;
                return 1;
            }
        }

        public double DownOpacity
        {
            get
            {
                if (Value <= MinValue)
                {
                    return 0.25;
                }
                if (ReferenceControlItemModels.Count > 2 && ReferenceControlItemModels[2].PresentValue != 2)
                    return 0.25;
                return 1;
            }
        }

        public string StringValue
        {
            get
            {
                // With fewer than three references, shows Value times Scale with the unit; for
                // example, Value 43 with Scale 0.5 gives 21.5.
                if (ReferenceControlItemModels.Count < 3)
                {
                    return (Value * ControlItemsModel.Scale).ToString() + " " +
                    ControlItemsModel.Unit;
                }
                else
                {
                    // When the third reference is 2, the text is the first reference's scaled
                    // value plus this item's scaled value, to one decimal. Example: reference 0 at
                    // 200 with Scale 0.1, plus Value 3 with Scale 0.5, gives 21.5.
                    if (ReferenceControlItemModels[2].PresentValue == 2)
                    {
                        return
                            $"{ReferenceControlItemModels[0].PresentValue * ReferenceControlItemModels[0].Scale + Value * ControlItemsModel.Scale:0.0}"
                            + " " + ControlItemsModel.Unit;
                    }
                    // Otherwise only the second reference's scaled value is shown.
                    return
                    $"{ReferenceControlItemModels[1].PresentValue * ReferenceControlItemModels[1].Scale:0.0}" + " " +
                    ControlItemsModel.Unit;
                }
            }
        }
        #endregion
        #region Command

        private void OnRaiseValue(object obj)
        {
            // Steps are blocked when a third reference exists and its PresentValue is not 2.
            if (ReferenceControlItemModels.Count >= 3 && ReferenceControlItemModels[2].PresentValue != 2)
                return;
            StopUpdateValues = true;
            // Clamps rather than refusing: Value 28 with StepSize 5 and MaxValue 30 becomes 30.
            if (Value + StepSize > MaxValue)
                Value = MaxValue;
            else
                Value += StepSize;


            InitWriting();
            NotifyPropertyChanged(() => Value);

            NotifyPropertyChanged(() => UpOpacity);
            NotifyPropertyChanged(() => DownOpacity);
            NotifyPropertyChanged(() => StringValue);
        }

        private void OnReduceValue(object obj)
        {
            if (ReferenceControlItemModels.Count >= 3 && ReferenceControlItemModels[2].PresentValue != 2)
                return;
            StopUpdateValues = true;

            // Likewise clamps at MinValue: Value 7 with StepSize 5 and MinValue 5 becomes 5.
            if (Value - StepSize < MinValue)
                Value = MinValue;
            else
                Value -= StepSize;


            InitWriting();
            NotifyPropertyChanged(() => Value);

            NotifyPropertyChanged(() => UpOpacity);
            NotifyPropertyChanged(() => DownOpacity);
            NotifyPropertyChanged(() => StringValue);
        }

        private void InitWriting()
        {
            Interlocked.Increment(ref _taskCounter);
            new Task(WriteAfterDelayTask).Start();
        }

        /// <summary>
        /// Example: three taps at 0, 100 and 200 ms raise the counter to 3. The first two tasks
        /// decrement it to 2 and 1 and return, and the last one stores Value on the model and
        /// writes it.
        /// </summary>
        private async void WriteAfterDelayTask()
        {
            await Task.Delay(500);

            if (Interlocked.Decrement(ref _taskCounter) != 0)
            {
                return;
            }
            // The model is updated here rather than on each tap, so PresentValue changes only
            // together with the actual write.
            ControlItemsModel.PresentValue = Value;
            ModulesService.Write(ControlItemsModel, Value);
        }
        #endregion

        public override void UpdateViewValues()
        {
        }

        /// <summary>
        /// Lets model updates through again once the model restarts updating.
        /// </summary>
        private void ControlItemOnRestartUpdate(object sender, System.EventArgs eventArgs)
        {
            StopUpdateValues = false;
        }
    }
}
