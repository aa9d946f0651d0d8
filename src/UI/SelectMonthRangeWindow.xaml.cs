/*
 * A dialog for picking one month and year, or a low-to-high range of them. SelectMonthRangeView is
 * both the window's DataContext and the holder of the values. The constructor used decides whether
 * the high-end controls appear. OpenWindow returns true only when the user confirms.
 */
using Ambulance.BaseClasses;
using System.Windows;
using System.Windows.Controls;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для SelectMonthRangeWindow.xaml
    /// </summary>
    public partial class SelectMonthRangeWindow : Window
    {
        public SelectMonthRangeWindow()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            this.DialogResult = true;
        }
    }
  public  class SelectMonthRangeView  
    {
        public int SelectedMonthLow { get; set; }
        public int SelectedYearLow { get; set; }
        /// <summary>
        /// Если заполнено младшее поле то используем это
        /// </summary>
        public int SelectedMonthHigh { get; set; }
        public int SelectedYearHigh { get; set; }
        /// <summary>
        /// Only the constructors set this flag. When it is false, OpenWindow hides the high-end
        /// controls.
        /// </summary>
        private bool _range;
        /// <summary>
        /// In single-month use, these read-only properties return the low fields.
        /// </summary>
        public int SelectedMonth { get { return SelectedMonthLow; } }
        public int SelectedYear { get { return SelectedYearLow; } }
        public SelectMonthRangeView(int month,int year)
        {
            SelectedMonthLow = month;
            SelectedYearLow = year;
            _range = false;
        }
        public SelectMonthRangeView(int lmonth, int lyear,int hmonth,int hyear)
        {
            SelectedMonthLow = lmonth;
            SelectedYearLow = lyear;
            SelectedMonthHigh = hmonth;
            SelectedYearHigh = hyear;
            _range = true;
        }
        public bool OpenWindow(  )
        {
            var w = new SelectMonthRangeWindow();
            if (!_range)
            {
                // In single mode the high-month panel and its label are collapsed and label1 is
                // cleared.
                w.stackPanel2.Visibility = Visibility.Collapsed;
                w.label2.Visibility = Visibility.Collapsed;
                w.label1.Content = "";
            }
            w.DataContext = this;
            
            // Closing the window without button1 gives false or null; both are reported as false.
            return w.ShowDialog() == true;
        }
    }
   
}
