/*
 * Confirmation window with one button that closes it and sets the dialog result to true.
 */
using System.Windows;

namespace ObviLix.App.Views
{
    /// <summary>
    /// Dialog shown after a successful purchase.
    /// </summary>
    public partial class PurchaseCompleteWindow : Window
    {
        public PurchaseCompleteWindow()
        {
            InitializeComponent();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
