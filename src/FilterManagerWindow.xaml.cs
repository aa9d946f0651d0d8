/*
 * Dialog window whose button sets DialogResult to true, which closes it and makes ShowDialog
 * return true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ambulance
{
	public partial class FilterManagerWindow : Window
	{
		public FilterManagerWindow()
		{
			InitializeComponent();
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
