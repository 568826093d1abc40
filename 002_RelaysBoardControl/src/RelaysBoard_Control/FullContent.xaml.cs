/*
 * Scales a bound number to 80 percent for layout, and gives the full view the view model it is
 * handed as its data context.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RelaysBoard_Control
{
    public class RectangleSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType,
                              object parameter, CultureInfo culture)
        {
            // For example, 200 becomes 160.0; the result is a double whatever type the bound value
            // has.
            return System.Convert.ToDouble(value) * 0.80;
        }

        public object ConvertBack(object value, Type targetType,
                                  object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

}

namespace RelaysBoard_Control.Views
{
    /// <summary>
    /// The full view of the main window, bound to the MainViewModel.
    /// </summary>
    public partial class FullContent : System.Windows.Controls.UserControl
    {
        public FullContent(ViewModels.MainViewModel mvm)
        {
            InitializeComponent();
            // Bindings in this control resolve against the view model passed in, not against the
            // control itself.
            DataContext = mvm;
        }
    }
}
