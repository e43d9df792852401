/*
 * Shows a stepped numeric value with up and down buttons and writes it back through the fallback
 * package write. Each press clamps Value to MinValue..MaxValue, copies it into the model's
 * PresentValue at once and schedules a debounced WriteAll. The opacity properties dim a button at
 * its limit. Setting StopUpdateValues on a press makes the model-change handler ignore incoming
 * PresentValue updates, so a stepped value is not replaced by a device reading.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Model.ControlItems;
using RalriRa.Colors;
using RalriRa.Icons;
using RalriRa.Templates;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace RalriRa.ViewModels.ViewModelItems
{
	public class FbHoldingRegisterViewModelItem : FallbackControlViewModelItemBase
	{
		/// <summary>
		/// Counts pending delayed writes; only the task that brings it back to zero writes.
		/// </summary>
		private int _taskCounter;

		#region properties
		public ICommand RaiseValueCommand { get; }
		public ICommand ReduceValueCommand { get; }

		public FileImageSource ImageSource => IconNames.GetSingleFileImageSource(ControlItemsModel.IconName, ControlItemsModel.Color);
		public FileImageSource UpButtonImageSource => IconNames.GetSingleFileImageSource("Up", ControlItemsModel.Color);
		public FileImageSource DownButtonImageSource => IconNames.GetSingleFileImageSource("Down", ControlItemsModel.Color);


		public double UpOpacity
		{
			get
			{
				// At or above the limit the up button is dimmed to 0.25, e.g. Value 10 with
				// MaxValue 10.
				if (Value >= MaxValue)
				{
					return 0.25;
				}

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

				return 1;
			}
		}
		#endregion

		#region constructor
		//Needed for Previewing in IDE
		public FbHoldingRegisterViewModelItem() : this(null, -1)
		{
		}
		public FbHoldingRegisterViewModelItem(ControlItemModel controlItem, int index = -1) : base(controlItem, index)
		{
			ContentView = new HoldingRegisterItemView();

			RaiseValueCommand = new Command(OnRaiseValue);
			ReduceValueCommand = new Command(OnReduceValue);
		}
		#endregion

		protected override void ControlItemsModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			if (propertyChangedEventArgs.PropertyName.Equals(nameof(ControlItemsModel.PresentValue)))
			{
				if (StopUpdateValues)
				{
					return;
				}

				Value = ControlItemsModel.PresentValue;
				NotifyPropertyChanged(() => StringValue);
				NotifyPropertyChanged(() => UpOpacity);
				NotifyPropertyChanged(() => ImageSource);
				NotifyPropertyChanged(() => DownOpacity);
			}
		}

		private void OnRaiseValue(object obj)
		{
			StopUpdateValues = true;

			// Clamps instead of overshooting: Value 9, StepSize 2 and MaxValue 10 give 10, not 11.
			if (Value + StepSize > MaxValue)
			{
				Value = MaxValue;
			}
			else
			{
				Value = Value + StepSize;
			}

			// The model is updated before the write is sent, so PresentValue already shows the
			// stepped value during the delay.
			ControlItemsModel.PresentValue = Value;
			InitWriting();
			NotifyPropertyChanged(() => Value);
			NotifyPropertyChanged(() => UpOpacity);
			NotifyPropertyChanged(() => DownOpacity);
			NotifyPropertyChanged(() => StringValue);
		}

		private void OnReduceValue(object obj)
		{
			StopUpdateValues = true;

			if (Value - StepSize < MinValue)
			{
				Value = MinValue;
			}
			else
			{
				Value = Value - StepSize;
			}

			ControlItemsModel.PresentValue = Value;
			InitWriting();
			NotifyPropertyChanged(() => Value);
			NotifyPropertyChanged(() => UpOpacity);
			NotifyPropertyChanged(() => DownOpacity);
			NotifyPropertyChanged(() => StringValue);
		}

		/// <summary>
		/// Increases the Task Counter and starts a new Task to write the data after 500 ms
		/// </summary>
		private void InitWriting()
		{
			Interlocked.Increment(ref _taskCounter);
			new Task(WriteAfterDelayTask).Start();
		}

		/// <summary>
		/// Do not use await here since out init is not asynchron
		/// </summary>
		private async void WriteAfterDelayTask()
		{
			await Task.Delay(500);
			// Debounce: three presses 100 ms apart raise the counter to 3. The first two tasks
			// decrement it to 2 and 1 and return, and the third reaches 0 and writes once, about
			// 500 ms after the last press.
			if (Interlocked.Decrement(ref _taskCounter) != 0)
			{
				return;
			}

			WriteAll();
		}


		/// <inheritdoc />
		public override void UpdateViewValues()
		{
		}
	}
}
