/*
 * A grid dialog confirmed by double-click. With a row selected, the window closes with
 * DialogResult true; with nothing selected, a double-click does nothing.
 */
using Ambulance.BaseClasses;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ambulance.BaseClasses;
using Dapper;
using System.Windows.Input;
using System.Windows.Controls;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для PolisWindow.xaml
    /// </summary>
    public partial class polisWindow : Window
    {
        public polisWindow()
        {
            InitializeComponent();
        }

        private void dataGrid1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
          var dv=dataGrid1.SelectedItem;
            if (dv != null)
            {
                // Setting DialogResult already closes a modal window before Close is called.
                this.DialogResult = true;
                this.Close();
            }
        }
    }

}
