using System;
using System.Windows.Forms;

namespace ZennoZa
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The form's Load handler runs the entire update before the form appears.
            Application.Run(new TPPUpdate());
        }
    }
}
