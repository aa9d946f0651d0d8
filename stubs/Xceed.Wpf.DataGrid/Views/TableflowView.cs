// Stands in for Xceed's DataGrid for WPF: the table view named in XAML; the grid always shows as a table.
namespace Xceed.Wpf.DataGrid.Views
{
    public class TableflowView
    {
    }
}
