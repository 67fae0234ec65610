/*
 * Starts the Windows Forms application and runs MainForm's message loop until it closes; any
 * exception escaping it is logged as fatal and rethrown.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using log4net;

namespace MCV_PC_Tool
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                // These two settings must come before any window is created, or the call throws.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                log.Fatal(ex);
                // A bare throw keeps the original stack trace.
                throw;
            }
        }
    }
}
