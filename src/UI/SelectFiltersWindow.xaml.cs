/*
 * Dialog for choosing filters; the button sets DialogResult to true, which closes the window and
 * makes ShowDialog return true.
 */
using System.Windows;
using System.Windows.Controls;

namespace Ambulance.UI
{
    /// <summary>
    /// Interaction logic for SelectFiltersWindow.xaml
    /// </summary>
    public partial class SelectFiltersWindow : Window
    {
        public SelectFiltersWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
