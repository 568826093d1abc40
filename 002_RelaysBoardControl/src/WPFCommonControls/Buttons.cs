using System.Windows.Controls;

namespace WPFCommonControls
{
    /// <summary>A plain Button under the name the program's XAML uses.</summary>
    public class ModernButton : Button
    {
    }

    /// <summary>A plain Button under the name the program's XAML uses.</summary>
    public class FancyButton : Button
    {
    }
}
