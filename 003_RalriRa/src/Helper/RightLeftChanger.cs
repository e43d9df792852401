using System;
using CommonLib.Helper;
using CommonLib.NotifyPropertyChanged;
using Xamarin.Forms;

namespace RalriRa.Helper
{
    /// <summary>
    /// Side of the controls in the control rows (left-hand mode puts them left), kept across runs.
    /// The rows bind the column widths and the columns of label/icon and control.
    /// </summary>
    public class RightLeftChanger : NotifyPropertyChangedBase
    {
        private const string SideKey = "RightLeftControl";

        private static readonly GridLength LabelIconWidth = new GridLength(2, GridUnitType.Star);
        private static readonly GridLength ControlWidth = new GridLength(3, GridUnitType.Star);

        private RightLeftControl _side = RightLeftControl.Right;

        public static RightLeftChanger Current { get; } = new RightLeftChanger();

        public RightLeftControl Side
        {
            get => _side;
            set
            {
                _side = value;
                SettingsHelper.SetProperty(SideKey, value.ToString());
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(GetSizeGridColumn1));
                NotifyPropertyChanged(nameof(GetSizeGridColumn2));
                NotifyPropertyChanged(nameof(GetLabelIconSideColumn));
                NotifyPropertyChanged(nameof(GetControlSideColumn));
            }
        }

        public GridLength GetSizeGridColumn1 => Side == RightLeftControl.Left ? ControlWidth : LabelIconWidth;
        public GridLength GetSizeGridColumn2 => Side == RightLeftControl.Left ? LabelIconWidth : ControlWidth;
        public int GetLabelIconSideColumn => Side == RightLeftControl.Left ? 1 : 0;
        public int GetControlSideColumn => Side == RightLeftControl.Left ? 0 : 1;

        /// <summary>
        /// Takes the side kept from the last run; right when none was kept.
        /// </summary>
        public void Init()
        {
            if (Enum.TryParse(SettingsHelper.GetProperty(SideKey) as string, out RightLeftControl side))
                Side = side;
        }
    }
}
