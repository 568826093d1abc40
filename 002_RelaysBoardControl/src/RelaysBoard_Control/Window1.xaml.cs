using System.Windows;

namespace RelaysBoard_Control
{
	/// <summary>
	/// Interaction logic for Window1.xaml
	/// </summary>
	public partial class Window1 : Window
	{
		/// <summary>
		/// Empty window; the constructor only loads its XAML layout.
		/// </summary>
		public Window1()
		{
			this.InitializeComponent();
		}
	}
}
