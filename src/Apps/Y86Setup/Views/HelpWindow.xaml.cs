/*
 * Shows what the program's menus, tabs and buttons do; the main window keeps one open at a time
 * by its title.
 */
using System.Windows;

namespace CytaRix.Apps.Y86Setup.Views
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
