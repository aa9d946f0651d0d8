/*
 * Gives report view models a command that opens a case registry dialog filtered by the subclass's
 * Filter, with the window kind chosen by the current company's OrgType.
 */
using System.Windows.Input;
using System.Windows;
using Ambulance.BaseClasses;
using Dapper;

namespace Ambulance.UI
{
    public abstract class ReportViewBase : Notifier
    {
        protected abstract string Filter { get; }

        public ICommand OpenRegistryCommand { get { return new ParameterlessCommand(OpenRegistry); } }
        public virtual void OpenRegistry()
        {
            Window start;
            using (var m = new AmbWorker())
            {
                // Cases come with their PersonalData and Doctor, restricted by Filter as a where
                // clause. The worker is disposed before ShowDialog, which blocks until the dialog
                // closes.
                var q = m.Cases.Include<PersonalData>().Include<Doctor>().Where(Filter, null);
                if (ProgramContext.Current.Company.OrgType == OrgTypes.MO)
                {
                    start = new RegistryWindowMO();
                    start.DataContext = new RegistryViewMO(q);
                }
                else
                {
                    start = new RegistryWindow();
                    start.DataContext = new RegistryView(q);
                }
            }
            start.ShowDialog();
        }
    }
}
