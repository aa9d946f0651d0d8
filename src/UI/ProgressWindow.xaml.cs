/*
 * Hosts a BackgroundWorker that reports progress and can be cancelled, and mirrors its progress in
 * a bar and a label. No DoWork handler is attached here, so the code using Worker supplies the
 * work. The window starts the worker when it loads, and Cancel asks the running work to stop.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для ProgressWindow.xaml
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public BackgroundWorker Worker { get; private set; }
        public ProgressWindow()
        {
            InitializeComponent();
            this.Worker = new BackgroundWorker();
            // Cancellation is enabled so that Cancel can ask the running work to stop.
            this.Worker.WorkerReportsProgress = true;
            this.Worker.WorkerSupportsCancellation = true;
            // BackgroundWorker raises ProgressChanged through the context captured when it
            // started, so updating controls in the handler runs on the UI thread.
            this.Worker.ProgressChanged += new ProgressChangedEventHandler(Worker_ProgressChanged);
        }
        public void Process()
        {
            this.Worker.RunWorkerAsync();
        }
        public void Cancel()
        {
            // CancelAsync only sets CancellationPending. The DoWork code must check that flag and
            // stop on its own.
            Worker.CancelAsync();
        }
       
        private void Worker_ProgressChanged(object w, ProgressChangedEventArgs e)
        {
            
                progressBar.Value=e.ProgressPercentage;
                // UserState is optional. When it is null, the label keeps its previous text.
                if (e.UserState != null)
                {
                    label.Content = e.UserState.ToString();
                }
            
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Worker.RunWorkerAsync();
        }
    }
}
