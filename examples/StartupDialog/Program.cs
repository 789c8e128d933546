using System;

namespace StartupDialog
{
    /// <summary>
    /// Shows the startup-options dialog as the product's settings entry does.
    /// </summary>
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            new StartupOptionsDialog().ShowDialog();
        }
    }
}
