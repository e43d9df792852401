/*
 * Backs a control with up, down and stop buttons that step a value over time and show one frame of
 * a multi-image icon. Up lowers the value and Down raises it. Each starts a one-second timer that
 * moves the value by StepSize, writes it through the modules service and refreshes the bound
 * properties. The timer ends at a limit, when the matching stop resets the flag, or when a newer
 * run begins. While no run is active, PresentValue changes from the control model are copied into
 * Value.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Model.ControlItems;
using RalriRa.Icons;
using RalriRa.Templates;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class UpDownStopViewModelItem : ControlViewModelItemBase
    {
        #region Fields

        /// <summary>
        /// Both flags start true, so no run is active and both step buttons are enabled.
        /// </summary>
        private bool _isDownAvailable = true;
        private bool _isUpAvailable = true;
        // Counts the runs started by Up and Down; a run's timer ends once a newer run has begun.
        private int _run;

        #endregion

        #region Properties

        public ICommand DownCommand { get; private set; }
        public ICommand StopDownCommand { get; private set; }
        public ICommand UpCommand { get; private set; }
        public ICommand StopUpCommand { get; private set; }
        public FileImageSource StopButtonImageSource => IconNames.GetSingleFileImageSource("Stop", ControlItemsModel.Color);
        public FileImageSource UpButtonImageSource => IconNames.GetSingleFileImageSource("Up", ControlItemsModel.Color);
        public FileImageSource DownButtonImageSource => IconNames.GetSingleFileImageSource("Down", ControlItemsModel.Color);

        public FileImageSource ImageSource
        {
            get
            {
                // The frame index is Value / StepSize, and a negative or too-large index gives an
                // empty image. With StepSize 10 and 5 frames, Value 45 shows frame 4 and Value 50
                // shows none.
                if (Value / StepSize > IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color).Count - 1 || Value < 0)
                {
                    return new FileImageSource();
                }

                var frameIndex = Value / StepSize;

                return IconNames.GetMultipleFileImageSources(ControlItemsModel.IconName, ControlItemsModel.Color)[frameIndex];
            }
        }

        /// <summary>
        /// Up lowers the value, so it is dimmed at the minimum. Down is dimmed at the maximum.
        /// </summary>
        public double UpOpacity => Value <= MinValue ? 0.25 : 1;

        public double DownOpacity => Value >= MaxValue ? 0.25 : 1;

        public bool IsDownAvailable
        {
            get => _isDownAvailable;
            set
            {
                if (_isDownAvailable == value)
                {
                    return;
                }

                _isDownAvailable = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(() => IsStopDownAvailable);
            }
        }

        /// <summary>
        /// IsDownAvailable is false from OnDownCommand until stop or the maximum. That period is
        /// when the stop-down button is offered.
        /// </summary>
        public bool IsStopDownAvailable => !_isDownAvailable;

        public bool IsUpAvailable
        {
            get => _isUpAvailable;
            set
            {
                if (_isUpAvailable == value)
                {
                    return;
                }

                _isUpAvailable = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(() => IsStopUpAvailable);
            }
        }

        public bool IsStopUpAvailable => !_isUpAvailable;

        #endregion

        #region Constructor

        public UpDownStopViewModelItem() : this(null, -1)
        {
        }

        public UpDownStopViewModelItem(ControlItemModel controlItem, int index = -1) : base(controlItem, index)
        {
            ContentView = new UpDownStopControlItemView();

            DownCommand = new Command(OnDownCommand);
            StopDownCommand = new Command(OnStopDownCommand);
            UpCommand = new Command(OnUpCommand);
            StopUpCommand = new Command(OnStopUpCommand);
        }


        #endregion

        #region Protected methods

        protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            switch (propertyChangedEventArgs.PropertyName)
            {
                // Device values are ignored while either run is active, so the stepped value is
                // not overwritten. An equal value is also skipped.
                case nameof(ControlItemsModel.PresentValue) when !IsStopDownAvailable && !IsStopUpAvailable:
                    if (ControlItemsModel.PresentValue.Equals(Value))
                    {
                        return;
                    }

                    Value = ControlItemsModel.PresentValue;
                    UpdatePercentStates(true);
                    break;
                default:
                    break;
            }
        }

        #endregion

        #region Private methods

        private void UpdatePercentStates(bool updateImageSource = false)
        {
            if (updateImageSource)
            {
                NotifyPropertyChanged(() => ImageSource);
            }

            NotifyPropertyChanged(() => UpOpacity);
            NotifyPropertyChanged(() => DownOpacity);
            NotifyPropertyChanged(() => StringValue);
        }

        private void OnStopUpCommand(object obj)
        {
            IsUpAvailable = true;
        }

        private void OnUpCommand(object obj)
        {
            // Up is ignored at the minimum or while a Down run is active, so only one direction
            // runs at a time.
            if (Value <= MinValue || IsStopDownAvailable)
            {
                return;
            }

            IsUpAvailable = false;
            // The timer keeps firing for as long as ReduceValue returns true and no newer run has
            // begun.
            var run = ++_run;
            Device.StartTimer(new TimeSpan(0, 0, 1), () => run == _run && ReduceValue());
        }
        private void OnStopDownCommand(object obj)
        {
            IsDownAvailable = true;
        }

        private void OnDownCommand(object obj)
        {
            if (Value >= MaxValue || IsStopUpAvailable)
            {
                return;
            }

            IsDownAvailable = false;
            // Taking a new run number makes any earlier timer return false at its next tick.
            var run = ++_run;
            Device.StartTimer(new TimeSpan(0, 0, 1), () => run == _run && RaiseValue());
        }

        private bool ReduceValue()
        {
            // Reaching the minimum ends the run before stepping, so the tick at the limit writes
            // nothing and stops the timer.
            if (Value <= MinValue)
            {
                IsUpAvailable = true;
            }

            if (IsUpAvailable || !IsDownAvailable)
            {
                return false;
            }

            // Clamped, so a StepSize that does not divide the range stops at the limit.
            Value = Math.Max(Value - StepSize, MinValue);
            // For example, with Value 25, StepSize 10 and MinValue 0, the ticks write 15, 5 and 0,
            // and the next tick stops.
            ModulesService.Write(ControlItemsModel, Value, 1);
            UpdatePercentStates(true);

            return true;
        }

        private bool RaiseValue()
        {
            if (Value >= MaxValue)
            {
                // This mirrors ReduceValue: at the maximum the Down run ends without another
                // write.
                IsDownAvailable = true;
            }

            if (IsDownAvailable || !IsUpAvailable)
            {
                return false;
            }

            Value = Math.Min(Value + StepSize, MaxValue);
            ModulesService.Write(ControlItemsModel, Value, 1);
            UpdatePercentStates(true);

            return true;
        }

        #endregion

        #region Public methods
        /// <summary>
        /// This does nothing. Bound values are refreshed through UpdatePercentStates instead.
        /// </summary>
        public override void UpdateViewValues()
        {
        }

        #endregion
    }
}
