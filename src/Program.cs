/*
 * Entry point: runs FormMain's message loop on a single-threaded apartment thread, which WinForms
 * dialogs such as OpenFileDialog require.
 */
using System;
using System.Windows.Forms;

namespace CardBaseProg
{
    static class Program
    {
        //=====================================================================
        // Точка входа: главное окно программатора
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new FormMain());
        }
    }
}
