/*
 * Opens a folder browser owned by the given window, starting at initialPath when it is not blank,
 * and returns the chosen path, or null on cancel. Any exception from building or showing the
 * dialog is reported in a warning box, parented to owner when one exists, and also yields null.
 */
using System;
using System.Windows;
using ObviLix.Core.Localization;

namespace ObviLix.App.Views;

/// <summary>
/// Single entry point for choosing an output folder.
/// </summary>
internal static class OutputFolderPicker
{
    public static string? Pick(Window? owner, string? initialPath = null)
    {
        try
        {
            var dlg = new FolderBrowserDialog(multiSelect: true)
            {
                Owner = owner
            };
            if (!string.IsNullOrWhiteSpace(initialPath))
            {
                dlg.InitialPath = initialPath!;
            }

            return dlg.ShowDialog() == true ? dlg.SelectedPath : null;
        }
        catch (Exception ex)
        {
            var msg = Strings.Format("output.pickerFailed", ex.Message);
            var cap = Strings.Get("folder.selectOutputTitle");
            if (owner is null)
            {
                MessageBox.Show(msg, cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                MessageBox.Show(owner, msg, cap, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return null;
        }
    }
}
