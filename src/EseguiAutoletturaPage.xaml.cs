/*
 * Builds the page's compiled XAML layout, then binds it to a new EseguiAutoletturaViewModel
 * created with this page and the given Contratto.
 */
using System.Net.Http;
using Newtonsoft.Json;
using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EseguiAutoletturaPage : ContentPage
    {
        public EseguiAutoletturaPage(Contratto contratto)
        {
            InitializeComponent();
            this.BindingContext = new EseguiAutoletturaViewModel(this,contratto);
        }
    }
}
