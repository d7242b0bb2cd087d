/*
 * Modal prompt window that shows a title, a prompt and an editable default value. The result is
 * read from InputText and DialogResult: OK or Enter sets it true, and Cancel or Escape sets it
 * false.
 */
using System.Windows;
using System.Windows.Input;

namespace ObviLix.App.Views;

public partial class InputDialog : Window
{
    public string InputText => InputTextBox.Text;

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();

        TitleText.Text = title;
        PromptText.Text = prompt;
        InputTextBox.Text = defaultValue;

        // Focusing and selecting everything on Loaded means the first keystroke replaces the
        // default value.
        Loaded += (s, e) =>
        {
            InputTextBox.Focus();
            InputTextBox.SelectAll();
        };
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            DialogResult = true;
            Close();
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            Close();
        }
    }
}
