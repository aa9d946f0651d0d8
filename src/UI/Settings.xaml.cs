/*
 * Chooses the organisation the program works as: an MO or SMO picked from a combo box, or TFOMS.
 * On confirmation it re-initialises ProgramContext with that organisation and saves its config
 * code under the MCOD key. When a context already exists, the window preselects that context's
 * code and type.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Ambulance.BaseClasses;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для Settings.xaml
    /// </summary>
    public partial class Settings : Window
    {
        public Settings()
        {
            InitializeComponent();
            // With no context the combo box stays hidden until an MO or SMO radio button is
            // checked.
            if (ProgramContext.Current == null)
            {
                comboBox1.Visibility= Visibility.Hidden;
            }
            else
            {
                comboBox1.SelectedValue = ProgramContext.Current.Company.Code;
                switch (ProgramContext.Current.Company.OrgType)
                {
                    case OrgTypes.MO:
                        {
                            // Checking a radio button raises its Checked handler, which shows the
                            // combo box and fills its items for that type.
                            rbmo.IsChecked = true;
                            break;
                        }
                    case OrgTypes.SMO:
                        {
                            rbsmo.IsChecked = true;
                            break;
                        }
                    case OrgTypes.TFOMS:
                        {
                            rbtfoms.IsChecked = true;
                            break;
                        }
                }
            }
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // TFOMS needs no combo selection. For MO or SMO, a missing selection stops here.
            if ((comboBox1.SelectedValue == null) && (rbtfoms.IsChecked != true))
            {
                MessageBox.Show("Ничего не выбрано");
                return;
            }
            if (rbmo.IsChecked==true)
            {
                // SelectedValue is cast to int and used as the key into AmbDb.Current.MO. The SMO
                // branch below does the same with AmbDb.Current.SMO.
                var id=(int)(this.comboBox1.SelectedValue);
                ProgramContext.Init(AmbDb.Current.MO[id]);
                
            }
            if (rbsmo.IsChecked==true)
            {
                var id = (int)(this.comboBox1.SelectedValue);
                ProgramContext.Init(AmbDb.Current.SMO[id]);
            }
            if (rbtfoms.IsChecked==true)
            {
                ProgramContext.Init(TFOMS.Current);
            }
            // The code is saved only when Init produced a context. DialogResult becomes true in
            // both branches.
            if (ProgramContext.Current != null)
            {
                App.Current.config["MCOD"] = ProgramContext.Current.GetCodeForConfig();
                App.Current.config.Save();
            }
            else
            {
                MessageBox.Show("Ничего не выбрано");
            }
            this.DialogResult = true;
        }

        private void rbmo_Checked(object sender, RoutedEventArgs e)
        {
            this.comboBox1.Visibility=Visibility.Visible;
            this.comboBox1.ItemsSource = AmbDb.Current.MO.Values;
            
        }

        private void rbsmo_Checked(object sender, RoutedEventArgs e)
        {
            this.comboBox1.Visibility = Visibility.Visible;
            // Only SMOs whose code passes SMO.IsLocalCode are offered.
            this.comboBox1.ItemsSource = AmbDb.Current.SMO.Values.Where(s=>SMO.IsLocalCode(s.Code));
        }

        private void rbtfoms_Checked(object sender, RoutedEventArgs e)
        {
            // Hiding the combo box for TFOMS leaves any earlier selection unused, since the TFOMS
            // branch ignores SelectedValue.
            this.comboBox1.Visibility = Visibility.Hidden;
        }
    }
}
