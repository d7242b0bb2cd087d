/*
 * Runs a three-step first-run wizard (choose source files or folders, choose output formats,
 * choose destination) and collects the choices into Answers, which the caller reads once
 * DialogResult is true. ShowStep swaps the visible panel and resets the labels and Next button,
 * while Back_Click and Next_Click move between steps based on _step. The browse and clear handlers
 * mutate Answers.Files and Answers.Folders and then call UpdateSelectionSummary, which also
 * re-gates Next while on the first step. Finish validates the destination, copies the format, mode
 * and path choices into Answers, and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObviLix.Core.Conversion;
using ObviLix.Core.Localization;

namespace ObviLix.App.Views;

public partial class OnboardingWizardWindow : Window
{
    /// <summary>
    /// Filled incrementally by the source pickers and completed by Finish; Skip leaves the formats,
    /// mode and output fields untouched.
    /// </summary>
    internal OnboardingAnswers Answers { get; } = new();

    /// <summary>
    /// Read straight from the checkbox, so it reflects the user's choice whether the wizard
    /// finished or was skipped.
    /// </summary>
    internal bool DontShowAgain => DontShowAgainCheckBox.IsChecked == true;

    /// <summary>
    /// Current step, shared by ShowStep, the navigation handlers and UpdateSelectionSummary to
    /// decide what to update.
    /// </summary>
    private OnboardingStep _step;
    /// <summary>
    /// Set while Format_CheckChanged re-checks a box itself, so the change event that raises
    /// returns immediately.
    /// </summary>
    private bool _suppressFormatCheck;

    public OnboardingWizardWindow()
    {
        InitializeComponent();
        App.HookTitleBarTheme(this);
        ShowStep(OnboardingStep.Files);
    }

    /// <summary>
    /// Exactly one step panel is visible after this call, and the label, hint and Next button are
    /// rewritten for that step.
    /// </summary>
    private void ShowStep(OnboardingStep step)
    {
        _step = step;
        StepFiles.Visibility = step == OnboardingStep.Files ? Visibility.Visible : Visibility.Collapsed;
        StepFormats.Visibility = step == OnboardingStep.Formats ? Visibility.Visible : Visibility.Collapsed;
        StepDestination.Visibility = step == OnboardingStep.Destination ? Visibility.Visible : Visibility.Collapsed;

        BackButton.IsEnabled = step != OnboardingStep.Files;

        switch (step)
        {
            case OnboardingStep.Files:
                StepLabel.Text = Strings.Get("onboarding.step1");
                // Hint and Next enablement both depend on whether any file or folder is chosen, so
                // returning to this step restores the right state.
                StepHint.Text = HasSourceSelection()
                    ? Strings.Get("onboarding.hint.filesReady")
                    : Strings.Get("onboarding.hint.filesEmpty");
                NextButton.Content = Strings.Get("common.next");
                NextButton.IsEnabled = HasSourceSelection();
                break;
            case OnboardingStep.Formats:
                StepLabel.Text = Strings.Get("onboarding.step2");
                StepHint.Text = Strings.Get("onboarding.hint.formats");
                NextButton.Content = Strings.Get("common.next");
                NextButton.IsEnabled = true;
                break;
            case OnboardingStep.Destination:
                StepLabel.Text = Strings.Get("onboarding.step3");
                StepHint.Text = Strings.Get("onboarding.hint.destination");
                // The final button reads "start converting" only when sources exist, matching the
                // StartConversion flag that Finish sets from the same check.
                NextButton.Content = HasSourceSelection()
                    ? Strings.Get("onboarding.startConverting")
                    : Strings.Get("onboarding.finish");
                NextButton.IsEnabled = true;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(step), step, null);
        }
    }

    private bool HasSourceSelection() => Answers.Files.Count > 0 || Answers.Folders.Count > 0;

    /// <summary>
    /// Picks a starting directory for the pickers: the last added folder first, then the directory
    /// of the last added file, then the saved last input directory. Example: no folders and Files =
    /// [C:\a\b.png] gives C:\a.
    /// </summary>
    private string? CurrentSourceDirectory()
    {
        if (Answers.Folders.Count > 0)
        {
            return Answers.Folders[^1];
        }

        if (Answers.Files.Count > 0)
        {
            return Path.GetDirectoryName(Answers.Files[^1]);
        }

        return string.IsNullOrWhiteSpace(Settings.Default.LastInputDirectory)
            ? null
            : Settings.Default.LastInputDirectory;
    }

    private void BrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FolderBrowserDialog(multiSelect: false)
        {
            Owner = this,
            IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true
        };
        var initial = CurrentSourceDirectory();
        // A remembered directory that no longer exists is not passed on, so the dialog falls back
        // to its own default.
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
        {
            dlg.InitialPath = initial;
        }

        if (dlg.ShowDialog() == true && !string.IsNullOrEmpty(dlg.SelectedPath))
        {
            // Paths are compared ignoring case, so C:\Pics and c:\pics are stored once.
            if (!Answers.Folders.Contains(dlg.SelectedPath, StringComparer.OrdinalIgnoreCase))
            {
                Answers.Folders.Add(dlg.SelectedPath);
            }

            UpdateSelectionSummary();
        }
    }

    private void BrowseFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FileSelectorDialog { Owner = this };
        var initial = CurrentSourceDirectory();
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
        {
            dlg.InitialPath = initial;
        }

        if (dlg.ShowDialog() == true && dlg.SelectedFiles.Count > 0)
        {
            foreach (var file in dlg.SelectedFiles)
            {
                // Same case-insensitive duplicate check as for folders, applied to each picked
                // file.
                if (!Answers.Files.Contains(file.FullPath, StringComparer.OrdinalIgnoreCase))
                {
                    Answers.Files.Add(file.FullPath);
                }
            }

            UpdateSelectionSummary();
        }
    }

    private void ClearSelection_Click(object sender, MouseButtonEventArgs e)
    {
        Answers.Files.Clear();
        Answers.Folders.Clear();
        UpdateSelectionSummary();
    }

    private void UpdateSelectionSummary()
    {
        // The summary lists one line per folder, then a single line for all files. Example: two
        // files give the pluralised count for 2 followed by "a.png, b.jpg".
        if (!HasSourceSelection())
        {
            SelectionSummary.Text = Strings.Get("onboarding.selectionEmpty");
        }
        else
        {
            var parts = new List<string>();
            if (Answers.Folders.Count > 0)
            {
                parts.AddRange(Answers.Folders.Select(f => Strings.Format("onboarding.folderLine", f)));
            }

            if (Answers.Files.Count > 0)
            {
                parts.Add(Strings.Format(
                    "onboarding.filesLine",
                    Strings.Plural("files.selected", Answers.Files.Count, Answers.Files.Count),
                    string.Join(", ", Answers.Files.Select(Path.GetFileName))));
            }

            SelectionSummary.Text = string.Join(Environment.NewLine, parts);
        }

        // Only the first step's Next button depends on the selection; the later steps keep the
        // state ShowStep gave them.
        if (_step == OnboardingStep.Files)
        {
            NextButton.IsEnabled = HasSourceSelection();
            StepHint.Text = HasSourceSelection()
                ? Strings.Get("onboarding.hint.filesReady")
                : Strings.Get("onboarding.hint.filesEmpty");
        }
    }

    private void Format_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressFormatCheck)
        {
            return;
        }

        // Unchecking the last checked format is undone at once, so at least one format stays
        // selected.
        if (sender is ToggleButton toggle && toggle.IsChecked == false && GetSelectedFormats().Count == 0)
        {
            _suppressFormatCheck = true;
            toggle.IsChecked = true;
            _suppressFormatCheck = false;
        }
    }

    /// <summary>
    /// The list keeps a fixed order (JPG, PNG, WebP, PDF), which is the order Finish stores in
    /// Answers.Formats.
    /// </summary>
    private List<OutputFormat> GetSelectedFormats()
    {
        var list = new List<OutputFormat>();
        if (FormatJpg.IsChecked == true) list.Add(OutputFormat.Jpg);
        if (FormatPng.IsChecked == true) list.Add(OutputFormat.Png);
        if (FormatWebp.IsChecked == true) list.Add(OutputFormat.Webp);
        if (FormatPdf.IsChecked == true) list.Add(OutputFormat.Pdf);
        return list;
    }

    private void BrowseOutput_Click(object sender, RoutedEventArgs e)
    {
        // An empty path box falls back to the saved last output directory as the picker's starting
        // point.
        var initial = string.IsNullOrWhiteSpace(OutputPathTextBox.Text)
            ? Settings.Default.LastOutputDirectory
            : OutputPathTextBox.Text;
        var selected = OutputFolderPicker.Pick(this, initial);
        if (!string.IsNullOrEmpty(selected))
        {
            OutputPathTextBox.Text = selected;
        }
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        // A false result tells the caller to ignore Answers; DontShowAgain can still be read.
        DialogResult = false;
        Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case OnboardingStep.Files:
                break;
            case OnboardingStep.Formats:
                ShowStep(OnboardingStep.Files);
                break;
            case OnboardingStep.Destination:
                ShowStep(OnboardingStep.Formats);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_step), _step, null);
        }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        switch (_step)
        {
            case OnboardingStep.Files:
                // Guards the keyboard and default-button paths too, where a disabled button is not
                // the only way in.
                if (!HasSourceSelection())
                {
                    return;
                }

                ShowStep(OnboardingStep.Formats);
                break;
            case OnboardingStep.Formats:
                // JPG is forced on as a fallback before advancing, so the destination step never
                // starts with no format.
                if (GetSelectedFormats().Count == 0)
                {
                    FormatJpg.IsChecked = true;
                }

                ShowStep(OnboardingStep.Destination);
                break;
            case OnboardingStep.Destination:
                Finish();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(_step), _step, null);
        }
    }

    private void Finish()
    {
        var mode = OutputMode.InPlaceAlongside;
        if (ModeReplace.IsChecked == true)
        {
            mode = OutputMode.InPlaceReplace;
        }
        else if (ModeMirror.IsChecked == true)
        {
            mode = OutputMode.MirrorStructure;
        }

        // Mirror mode needs a target folder; the warning returns early with the window still open
        // and Answers untouched.
        if (mode == OutputMode.MirrorStructure && string.IsNullOrWhiteSpace(OutputPathTextBox.Text))
        {
            MessageBox.Show(
                this,
                Strings.Get("onboarding.outputRequiredBody"),
                Strings.Get("onboarding.outputRequiredTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        Answers.IncludeSubfolders = IncludeSubfoldersCheckBox.IsChecked == true;
        Answers.Formats.Clear();
        Answers.Formats.AddRange(GetSelectedFormats());
        // Second fallback in case the format boxes were all cleared after leaving the format step.
        if (Answers.Formats.Count == 0)
        {
            Answers.Formats.Add(OutputFormat.Jpg);
        }

        Answers.OutputMode = mode;
        // A blank or whitespace-only path is stored as null; otherwise surrounding spaces are
        // trimmed.
        Answers.OutputDirectory = string.IsNullOrWhiteSpace(OutputPathTextBox.Text)
            ? null
            : OutputPathTextBox.Text.Trim();
        Answers.StartConversion = HasSourceSelection();

        DialogResult = true;
        Close();
    }
}
