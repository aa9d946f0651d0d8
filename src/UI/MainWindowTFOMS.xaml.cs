/*
 * Handles the main window's menu and grid events. Two dialogs change database connection strings;
 * on OK, each new string is written to the app config and the DataContext view model is refreshed.
 * Double-clicking a row opens that row's registry.
 */
using Ambulance.BaseClasses;
using System.Windows;

namespace Ambulance.UI
{
    /// <summary>
    /// Interaction logic for MainWindowTFOMS.xaml
    /// </summary>
    public partial class MainWindowTFOMS : Window
    {
        public MainWindowTFOMS()
        {
            InitializeComponent();
        }

        private void OptionsClick(object sender, RoutedEventArgs e)
        {
            var window = new Settings();
            // A confirmed settings dialog ends the application rather than applying the settings
            // in place.
            if (window.ShowDialog() == true)
                App.Current.Shutdown();
        }

        private void ChangeDb(object sender, RoutedEventArgs e)
        {
            var window = new ConnectionWindow(App.CurrentDb);
            if (window.ShowDialog() == true)
            {
                // The string saved under "CSTR" is read from AmbDb.Current after the dialog edited
                // App.CurrentDb.
                App.Current.config["CSTR"] = AmbDb.Current.ConnectionString;
                App.Current.config.Save();

                // Refresh comes after the config is saved so that the views reload through the new
                // connection.
                MainWindowViewBase vm = (MainWindowViewBase)DataContext;
                vm.Refresh();
            }
        }

        private void ChangeActsDb(object sender, RoutedEventArgs e)
        {
            var window = new ConnectionWindow(sank.Current);
            if (window.ShowDialog() == true)
            {
                // The acts connection is stored under its own key, "actsconstr", apart from the
                // main one.
                App.Current.config["actsconstr"] = sank.Current.ConnectionString;
                App.Current.config.Save();

                MainWindowViewBase vm = (MainWindowViewBase)DataContext;
                vm.Refresh();
            }
        }

        private void dataGrid1_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LPUViewModelTFOMS vm = (LPUViewModelTFOMS)dataGrid1.SelectedItem;
            // SelectedItem is null when no row is selected, so the double-click then does nothing.
            if (vm != null)
                vm.OpenRegistry();
        }
    }
}
