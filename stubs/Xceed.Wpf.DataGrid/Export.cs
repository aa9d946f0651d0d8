// Stands in for Xceed's DataGrid for WPF: the program imports Xceed.Wpf.DataGrid.Export but uses nothing from it.
namespace Xceed.Wpf.DataGrid.Export
{
    internal static class ExportNamespace
    {
    }
}
