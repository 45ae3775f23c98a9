/*
 * Wraps the Windows Forms folder and file pickers as static calls that block until the user closes
 * the dialog. Each returns the chosen path, or an empty string when the user cancels. No state is
 * kept between calls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Forms;



namespace CytaRix.UI
{
    public static class FilesystemDialogs
    {
        /// <summary>
        /// Open a system dialog to get a folder location from the user.
        /// </summary>
        /// <param name="initialFolder">Startup location of the folder browser, if used</param>
        /// <returns>The folder path chosen by the user</returns>
        public static string ChooseFolder(string? initialFolder = null)
        {
            // RootFolder limits browsing to the Documents tree, and SelectedPath preselects
            // initialFolder, or nothing when it is null.
            FolderBrowserDialog fn = new()
            {
                ShowNewFolderButton = true,
                RootFolder = Environment.SpecialFolder.MyDocuments,
                SelectedPath = initialFolder ?? "",
            };

            if (fn.ShowDialog() == DialogResult.OK)
            { return fn.SelectedPath; }
            else
            { return ""; }
        }

        public static string ChooseFile(string? initialFolder = null)
        {
            OpenFileDialog fileDialog = new()
            {
                Title = "Select Calibration Plan",
                InitialDirectory = initialFolder!,
                Multiselect = false
            };

            if (fileDialog.ShowDialog() == DialogResult.OK)
            { return fileDialog.FileName; }
            else
            { return ""; }
        }
    }
}
