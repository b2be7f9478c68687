using System.Windows.Controls;

namespace Torrozo.Triton160.UI.Views.Hz
{
    public partial class HzOverviewView : UserControl
    {
        public HzOverviewView()
        {
            InitializeComponent();
        }
    }
}
