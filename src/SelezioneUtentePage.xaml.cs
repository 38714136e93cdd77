/*
 * Builds a Xamarin.Forms page, binds it to a view model given the page itself, and relays the view
 * model's close signal, with a reload flag, to OnClose.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    public partial class SelezioneUtentePage : ContentPage
    {
        public Action<bool> OnClose;
        public SelezioneUtentePage()
        {
            InitializeComponent();
            var vm = new SelezioneUtenteViewModel(this);

            BindingContext = vm;

            // If no caller has assigned OnClose, the close signal is dropped.
            vm.OnClose += (reload) => OnClose?.Invoke((bool)reload);
        }
    }
}
