/*
 * Dialog for picking a doctor of one MO code. The constructor loads that code's doctors and binds
 * the window to itself. A true DialogResult closes it and leaves SelectedDoctor for the caller.
 */
using System.Linq;
using Dapper;
using Ambulance.BaseClasses;
using System.Collections.Generic;
using System.Windows;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для SelectDoctorWindow.xaml
    /// </summary>
    public partial class SelectDoctorWindow : Window
    {
        public IEnumerable<Doctor> Doctors { get; set; }
        public Doctor SelectedDoctor { get; set; }

        public SelectDoctorWindow(int mocode)
        {
            InitializeComponent();

            using (var p = new AmbWorker())
            {
                Doctors = p.Doctors.Where(string.Format("MOCode={0}", mocode), null).ToList();
            }
            DataContext = this;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button won't close the dialog while nothing is selected; a double-click closes
            // it with true and skips this check.
            if (SelectedDoctor == null) { MessageBox.Show("Ничего не выбрано");return; }
            DialogResult = true;
        }

        private void listBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DialogResult = true;
        }
    }
}
