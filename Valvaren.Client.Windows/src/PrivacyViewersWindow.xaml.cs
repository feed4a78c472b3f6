/*
 * Shows viewer names in a dialog, dropping null, empty and whitespace entries before binding.
 * Closing reports a false dialog result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Valvaren.Client.Windows;

public partial class PrivacyViewersWindow : Window
{
    public PrivacyViewersWindow(IEnumerable<string> viewers)
    {
        InitializeComponent();
        ViewersList.ItemsSource = viewers
            .Where(viewer => !string.IsNullOrWhiteSpace(viewer))
            .ToList();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
