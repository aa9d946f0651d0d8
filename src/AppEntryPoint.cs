/*
 * Runs the WPF application as one instance per machine. It builds the App, shows a message box for
 * any unhandled exception, and holds a named global mutex for as long as app.Run lasts. A second
 * process that cannot get the mutex within two seconds returns without showing a window. The mutex
 * is released only if this process acquired it.
 */
using System;
using System.Windows;
using Ambulance;

namespace Ambulance
{
    public class AppEntryPoint
    {
        [System.STAThread]
        public static void Main()
        {

           App app=new App();
            app.InitializeComponent();
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            // The Global prefix puts the mutex in the global kernel namespace, so processes in
            // other sessions open the same object. The doubled braces in the format string emit
            // literal braces around the id.
            string mutexId = string.Format("Global\\{{{0}}}", "76833B07B2B45D59");
            using (var mutex = new System.Threading.Mutex(false, mutexId))
            {
                // Gives the World SID full control, so processes running under any account can
                // open and wait on the mutex.
                var security = new System.Security.AccessControl.MutexSecurity();
                var rule = new System.Security.AccessControl.MutexAccessRule(
                    new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null),
                    System.Security.AccessControl.MutexRights.FullControl,
                    System.Security.AccessControl.AccessControlType.Allow);
                security.AddAccessRule(rule);
                mutex.SetAccessControl(security);

                var hasHandle = false;
                try
                {
                    try
                    {
                        // Waits up to 2000 ms. A false result means another instance holds the
                        // mutex, so Main returns before app.Run.
                        hasHandle = mutex.WaitOne(2000, false);
                        if (hasHandle == false)
                            return;
                    }
                    catch (System.Threading.AbandonedMutexException)
                    {
                        // The previous owner ended without releasing the mutex. The wait still
                        // hands ownership to this thread, so startup continues.
                        hasHandle = true;
                    }
                    app.Run();
                }
                finally
                {
                    // ReleaseMutex throws when the mutex is not owned, so it is called only after
                    // ownership was obtained.
                    if (hasHandle)
                        mutex.ReleaseMutex();
                }
            }
        }
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object. A thrown value that is not an Exception shows no
            // message.
            Exception ex=e.ExceptionObject as Exception;
            if (ex != null)
            {
                MessageBox.Show(ex.Message);
            }
            
        }
        
    }

}
