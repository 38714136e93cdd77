/*
 * Builds a detail page for one notification by compiling its XAML and binding it to a view model
 * built from the page and notification.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificaDettaglioPage : ContentPage
    {
        public Action Reload;
        public NotificaDettaglioPage(Notifica notifica)
        {
            InitializeComponent();

            // The view model gets this page as well as the notification, and is set after
            // InitializeComponent so the loaded XAML bindings resolve against it.
            this.BindingContext = new NotificaDettaglioViewModel(this, notifica);
        }
    }
}
