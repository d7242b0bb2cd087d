using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObviLix.App.Support;

namespace ObviLix.App.Views;

/// <summary>
/// Collects a support bundle (SupportDiagnostics), shows its report, and sends it with the
/// user's email and description.
/// </summary>
public sealed class FeedbackWindow : Window
{
    private readonly TextBox _email = new() { Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBox _description = new() { Height = 90, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) };
    private readonly TextBox _sample = new() { IsReadOnly = true, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBox _report = new() { Height = 160, IsReadOnly = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0, 4, 0, 10) };
    private readonly Button _collect = new() { Content = "Collect diagnostics", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _send = new() { Content = "Send", Padding = new Thickness(12, 4, 12, 4), IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
    private readonly CancellationTokenSource _cts = new();
    private SupportPackage? _package;
    private string _packagedEmail = "";
    private string _packagedDescription = "";

    public FeedbackWindow()
    {
        Title = "Send feedback";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        App.HookTitleBarTheme(this);

        var browse = new Button { Content = "Sample file…", Padding = new Thickness(12, 4, 12, 4) };
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "HEIC images|*.heic;*.heif|All files|*.*" };
            if (dialog.ShowDialog(this) == true)
                _sample.Text = dialog.FileName;
        };
        var sampleRow = new DockPanel { Margin = new Thickness(0, 4, 0, 10) };
        DockPanel.SetDock(browse, Dock.Right);
        sampleRow.Children.Add(browse);
        sampleRow.Children.Add(_sample);

        var close = new Button { Content = "Close", Padding = new Thickness(12, 4, 12, 4), IsCancel = true };
        _collect.Click += async (_, _) => await CollectAsync();
        _send.Click += async (_, _) => await SendAsync();
        Closed += (_, _) => _cts.Cancel();

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = "Your email (for a reply)" }, _email,
                new TextBlock { Text = "What happened?" }, _description,
                new TextBlock { Text = "A HEIC file that shows the problem (optional)" }, sampleRow,
                new TextBlock { Text = "Diagnostic report" }, _report,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { _collect, _send, close } },
            },
        };
    }

    private async Task CollectAsync()
    {
        _collect.IsEnabled = false;
        _report.Text = "Collecting…";
        try
        {
            _packagedEmail = _email.Text;
            _packagedDescription = _description.Text;
            var sample = string.IsNullOrWhiteSpace(_sample.Text) ? null : _sample.Text;
            _package = await SupportDiagnostics.CreatePackageAsync(sample, _packagedEmail, _packagedDescription, _cts.Token);
            _report.Text = _package.ReportText;
            _send.IsEnabled = true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _report.Text = ex.Message;
        }
        finally
        {
            _collect.IsEnabled = true;
        }
    }

    private async Task SendAsync()
    {
        if (_package is null)
            return;
        _send.IsEnabled = false;
        try
        {
            if (_email.Text != _packagedEmail || _description.Text != _packagedDescription)
                SupportDiagnostics.WriteReplyContext(_package, _email.Text, _description.Text);
            await SupportDiagnostics.SendAsync(_package, _email.Text, _description.Text, _cts.Token);
            MessageBox.Show(this, "Thank you. Your report was sent.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            MessageBox.Show(this, "The report could not be sent: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            _send.IsEnabled = true;
        }
    }
}
