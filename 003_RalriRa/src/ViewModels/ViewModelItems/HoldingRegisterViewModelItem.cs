/*
 * Shows a stepped numeric value with up and down buttons and writes it directly to the control
 * item through ModulesService. A press clamps Value, sets StopUpdateValues so incoming
 * PresentValue changes are ignored, and schedules a write that only the last press in a 500 ms
 * burst performs. The model's RestartUpdate event clears StopUpdateValues, which lets device
 * readings update Value again.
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
	public class HoldingRegisterViewModelItem : ControlViewModelItemBase
	{
		/// <summary>
		/// Number of pending delayed writes, shared by every task started from InitWriting and
		/// changed only through Interlocked.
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
				// At or below MinValue the down button is dimmed to 0.25, e.g. MinValue 0 and
				// Value 0.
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
		public HoldingRegisterViewModelItem() : this(null, -1)
		{
		}
		public HoldingRegisterViewModelItem(ControlItemModel controlItem, int index) : base(controlItem, index)
		{
			ContentView = new HoldingRegisterItemView();

			RaiseValueCommand = new Command(OnRaiseValue);
			ReduceValueCommand = new Command(OnReduceValue);
			// This is the only place in this class that clears StopUpdateValues after a press.
			ControlItemsModel.RestartUpdate += ControlItemOnRestartUpdate;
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

			if (Value + StepSize > MaxValue)
			{
				Value = MaxValue;
			}
			else
			{
				Value = Value + StepSize;
			}

			InitWriting();
			NotifyPropertyChanged(() => Value);
			NotifyPropertyChanged(() => UpOpacity);
			NotifyPropertyChanged(() => DownOpacity);
			NotifyPropertyChanged(() => StringValue);
		}

		private void OnReduceValue(object obj)
		{
			StopUpdateValues = true;

			// Clamps at the floor: Value 1, StepSize 2 and MinValue 0 give 0 rather than -1.
			if (Value - StepSize < MinValue)
			{
				Value = MinValue;
			}
			else
			{
				Value = Value - StepSize;
			}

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
			// Two presses 100 ms apart raise the counter to 2. The first task returns at 1 and the
			// second reaches 0, so only the latest Value is written.
			if (Interlocked.Decrement(ref _taskCounter) != 0)
			{
				return;
			}

			// Unlike the press handlers, this is the only place the model's PresentValue is
			// updated, at the moment the write is sent.
			ControlItemsModel.PresentValue = Value;
			ModulesService.Write(ControlItemsModel, Value);
		}


		/// <inheritdoc />
		public override void UpdateViewValues()
		{

		}

		private void ControlItemOnRestartUpdate(object sender, EventArgs eventArgs)
		{
			StopUpdateValues = false;
		}
	}
}
