/*
 * Shows past conversion sessions in a grid, lets the user inspect one session's per-file results,
 * export a summary or details to CSV, and clear the history. The constructor loads sessions into a
 * field that every handler reads. The grid is bound to anonymous projections of those sessions, so
 * handlers read the row's Id back by reflection and look up the real session in the field.
 * Clearing the history reloads that field and the grid together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObviLix.Core.History;
using Microsoft.Win32;

namespace ObviLix.App.Views
{
    public partial class ConversionHistoryWindow : Window
    {
        private readonly ConversionHistoryService _historyService = new();
        /// <summary>
        /// Holds the full session objects behind the grid rows. Each load replaces it, and handlers
        /// search it by Id.
        /// </summary>
        private List<ConversionSession> _sessions = new();

        public ConversionHistoryWindow()
        {
            InitializeComponent();
            LoadSessions();
        }

        private void LoadSessions()
        {
            _sessions = _historyService.GetSessions();
            // Each session is flattened into an anonymous row: the timestamp is cut to minutes,
            // the formats are joined with ", ", and the elapsed seconds go through a localized
            // format string. Because the row type is anonymous, other methods can reach its Id
            // only through reflection.
            SessionsGrid.ItemsSource = _sessions.Select(s => new
            {
                s.Id,
                Date = s.Timestamp.ToString("yyyy-MM-dd HH:mm"),
                Formats = string.Join(", ", s.Formats),
                Total = s.TotalFiles,
                Success = s.SuccessCount,
                Failed = s.FailureCount,
                Elapsed = ObviLix.Core.Localization.Strings.Format("history.elapsedSeconds", s.ElapsedSeconds),
                Directory = s.InputDirectory,
            }).ToList();
        }

        private void ExportSummary_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog
            {
                Filter = ObviLix.Core.Localization.Strings.Get("history.filterCsv"),
                FileName = $"conversion_summary_{DateTime.Now:yyyyMMdd}.csv",
            };
            if (dialog.ShowDialog() == true)
            {
                // Exports every loaded session, not only the selected one.
                CsvExporter.ExportSessionSummary(_sessions, dialog.FileName);
                MessageBox.Show(ObviLix.Core.Localization.Strings.Get("history.summaryExported"),
                    ObviLix.Core.Localization.Strings.Get("history.exportTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void ExportDetails_Click(object sender, RoutedEventArgs e)
        {
            if (SessionsGrid.SelectedItem is not null)
            {
                // Reflection reads the anonymous row's Id. The null-forgiving operators assume the
                // row has that property and that it holds a non-null string. FirstOrDefault gives
                // null when no session matches, which ends the handler.
                var session = _sessions.FirstOrDefault(s => s.Id == (string)SessionsGrid.SelectedItem.GetType().GetProperty("Id")!.GetValue(SessionsGrid.SelectedItem)!);
                if (session is null) return;
                // The suggested file name carries the session's own timestamp to the minute, not
                // the current time.
                var dialog = new SaveFileDialog
                {
                    Filter = ObviLix.Core.Localization.Strings.Get("history.filterCsv"),
                    FileName = $"conversion_details_{session.Timestamp:yyyyMMdd_HHmm}.csv",
                };
                if (dialog.ShowDialog() == true)
                {
                    CsvExporter.ExportSessionDetails(session, dialog.FileName);
                    MessageBox.Show(ObviLix.Core.Localization.Strings.Get("history.detailsExported"),
                        ObviLix.Core.Localization.Strings.Get("history.exportTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show(ObviLix.Core.Localization.Strings.Get("history.selectSessionBody"),
                    ObviLix.Core.Localization.Strings.Get("history.exportTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(ObviLix.Core.Localization.Strings.Get("history.clearConfirmBody"),
                ObviLix.Core.Localization.Strings.Get("history.clearConfirmTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _historyService.ClearHistory();
                // Reloading refreshes both _sessions and the grid, so rows from before the clear
                // no longer stay listed or selectable.
                LoadSessions();
            }
        }

        private void SessionsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection can become null, for example when the grid's source is replaced, so the
            // details panel is hidden.
            if (SessionsGrid.SelectedItem is null)
            {
                DetailsPanel.Visibility = Visibility.Collapsed;
                return;
            }
            var id = (string)SessionsGrid.SelectedItem.GetType().GetProperty("Id")!.GetValue(SessionsGrid.SelectedItem)!;
            var session = _sessions.FirstOrDefault(s => s.Id == id);
            // If no session matches, the panel keeps its previous contents and visibility.
            if (session is null) return;
            // OutputFileName keeps only the file-name part of the output path.
            DetailsGrid.ItemsSource = session.Files.Select(f => new
            {
                f.SourceFileName,
                OutputFileName = Path.GetFileName(f.OutputPath),
                InputSize = FormatSize(f.InputSize),
                OutputSize = FormatSize(f.OutputSize),
                f.Status,
                f.Error,
            }).ToList();
            DetailsPanel.Visibility = Visibility.Visible;
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles between maximized and normal. A single press starts a window
            // drag instead.
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else
                DragMove();
        }

        /// <summary>
        /// Picks the unit by threshold, with 1024 as the base. For example, 1023 stays in bytes,
        /// 2048 becomes 2048/1024.0 = 2.0 KB, and 3145728 becomes 3.0 MB. Anything from 1 MB
        /// upward, even gigabytes, is shown in MB, and negative values fall into the bytes branch.
        /// </summary>
        private static string FormatSize(long bytes) => bytes switch
        {
            < 1024 => ObviLix.Core.Localization.Strings.Format("common.sizeB", bytes),
            < 1024 * 1024 => ObviLix.Core.Localization.Strings.Format("common.sizeKb", bytes / 1024.0),
            _ => ObviLix.Core.Localization.Strings.Format("common.sizeMb", bytes / (1024.0 * 1024.0)),
        };
    }
}
