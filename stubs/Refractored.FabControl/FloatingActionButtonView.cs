// Stand-in for Refractored.FabControl: a round action button whose press runs its Command.
using System.Windows.Input;
using Xamarin.Forms;

namespace Refractored.FabControl
{
    public class FloatingActionButtonView : View
    {
        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(FloatingActionButtonView));

        public static readonly BindableProperty ImageNameProperty =
            BindableProperty.Create(nameof(ImageName), typeof(string), typeof(FloatingActionButtonView));

        public static readonly BindableProperty ColorNormalProperty =
            BindableProperty.Create(nameof(ColorNormal), typeof(Color), typeof(FloatingActionButtonView), Color.Default);

        public static readonly BindableProperty ColorPressedProperty =
            BindableProperty.Create(nameof(ColorPressed), typeof(Color), typeof(FloatingActionButtonView), Color.Default);

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public string ImageName
        {
            get => (string)GetValue(ImageNameProperty);
            set => SetValue(ImageNameProperty, value);
        }

        public Color ColorNormal
        {
            get => (Color)GetValue(ColorNormalProperty);
            set => SetValue(ColorNormalProperty, value);
        }

        public Color ColorPressed
        {
            get => (Color)GetValue(ColorPressedProperty);
            set => SetValue(ColorPressedProperty, value);
        }

        /// <summary>
        /// What the platform calls when the button is tapped.
        /// </summary>
        public void Press()
        {
            if (IsEnabled && Command?.CanExecute(null) == true)
                Command.Execute(null);
        }
    }
}
