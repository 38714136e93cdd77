/*
 * Header view with two bindable properties, Name and SelectedCommand. Their CLR wrappers go
 * through GetValue and SetValue, so XAML bindings and code read and write the same stored value.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    /// <summary>
    /// Header of the tab pages: the selected profile's name; a tap runs SelectedCommand.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HeaderView : ContentView
    {
        /// <summary>
        /// Registered with no default value, so Name reads null until it is set or bound.
        /// </summary>
        public static readonly BindableProperty NameProperty =
            BindableProperty.Create(nameof(Name), typeof(string), typeof(HeaderView));

        public static readonly BindableProperty SelectedCommandProperty =
            BindableProperty.Create(nameof(SelectedCommand), typeof(ICommand), typeof(HeaderView));

        public string Name
        {
            get => (string)GetValue(NameProperty);
            set => SetValue(NameProperty, value);
        }

        public ICommand SelectedCommand
        {
            get => (ICommand)GetValue(SelectedCommandProperty);
            set => SetValue(SelectedCommandProperty, value);
        }

        public HeaderView()
        {
            InitializeComponent();
        }
    }
}
