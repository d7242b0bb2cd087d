using System.Windows;
using Microsoft.Win32;

namespace ObviLix.App.Views;

/// <summary>Folder picker over WPF's <see cref="OpenFolderDialog"/>.</summary>
public sealed class FolderBrowserDialog
{
    private readonly bool _multiSelect;

    public FolderBrowserDialog(bool multiSelect = false) => _multiSelect = multiSelect;

    public Window? Owner { get; set; }

    /// <summary>Shown in the title, so the user sees whether subfolders will be scanned.</summary>
    public bool IncludeSubfolders { get; set; }

    public string InitialPath { get; set; } = "";

    /// <summary>The first folder picked.</summary>
    public string SelectedPath { get; private set; } = "";

    public bool? ShowDialog()
    {
        var dialog = new OpenFolderDialog
        {
            Multiselect = _multiSelect,
            InitialDirectory = InitialPath,
            Title = IncludeSubfolders ? "Select a folder (subfolders included)" : "Select a folder",
        };
        var result = Owner is null ? dialog.ShowDialog() : dialog.ShowDialog(Owner);
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
