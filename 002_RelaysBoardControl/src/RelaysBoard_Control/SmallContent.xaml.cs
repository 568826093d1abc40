using System.Windows.Controls;

namespace RelaysBoard_Control.Views
{
    /// <summary>
    /// The collapsed view of the main window: the outputs only, bound to the MainViewModel.
    /// </summary>
    public partial class SmallContent : UserControl
    {
        public SmallContent(ViewModels.MainViewModel mvm)
        {
            InitializeComponent();
            DataContext = mvm;
        }
    }
}
