using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LanneRex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DashboardPage : ContentPage
    {
        private readonly DashboardViewModel _viewModel;

        public DashboardPage()
        {
            InitializeComponent();
            BindingContext = _viewModel = new DashboardViewModel(this);
        }

        /// <summary>
        /// Reloads the dashboard, as after a change of customer profile.
        /// </summary>
        public Task ForceReload() => _viewModel.LoadData();
    }
}
