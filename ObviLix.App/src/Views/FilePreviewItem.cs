/*
 * Data for one previewed file row: name, formatted size, date, full path, grayed-out flag.
 */
namespace ObviLix.App.Views;

public class FilePreviewItem
{
    public string FileName { get; set; } = "";
    public string FileSizeFormatted { get; set; } = "";
    public string DateModified { get; set; } = "";
    public bool IsGrayedOut { get; set; }
    public string FullPath { get; set; } = "";
}
