using System.Windows;
using Torrozo.Core.UI.MVVM;
using Torrozo.Triton160.UI.ConfigModel;
using Torrozo.Triton160.UI.Views.Hz;
using Triton160.UI.ViewModel;

namespace Torrozo.Triton160.UI
{
    /// <summary>
    /// The operator screen: one window showing the overview, which reads the RT over WCF.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            UIViewModelBase.ConfigRequested += SCLocal.RetrieveAll;
            var view = new HzOverviewView();
            view.DataContext = new OverviewViewModel(view);
            MainWindow = new Window { Title = "Triton160", Content = view, Width = 1280, Height = 800 };
            MainWindow.Show();
        }
    }
}
