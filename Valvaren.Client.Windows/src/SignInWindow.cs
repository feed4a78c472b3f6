/*
 * A WPF dialog collects a username, a password and an automatic sign-in choice, which callers read
 * through its public properties after ShowDialog returns true. The OK button is enabled only while
 * both fields hold non-whitespace text, and this is re-checked whenever the username text changes.
 * The sign-up path opens a registration dialog and, on success, fills the fields with the new
 * account's credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Valvaren.Client.Windows;

public partial class SignInWindow : Window {
    public SignInWindow(IEnumerable<string> knownUsernames = null, bool signInAutomatically = false, string preselectedUsername = null, string passportBaseUrl = MochaStartupArguments.DefaultPassportBaseUrl) {
        InitializeComponent();
        _passportBaseUrl = passportBaseUrl;
        PassportLogoImage.Source = MochaClientAssetCatalog.TryGetPassportLogoImage() ?? MochaClientAssetCatalog.TryGetPassportSilhouetteImage();
        // Blank entries are dropped and the rest trimmed before duplicates are removed
        // case-insensitively, so " Alice" and "alice" become one item, "Alice", the first kept. A
        // null list leaves ItemsSource null.
        UsernameBox.ItemsSource = knownUsernames?.Where(username => !string.IsNullOrWhiteSpace(username)).Select(username => username.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        UsernameBox.Text = string.IsNullOrWhiteSpace(preselectedUsername) ? string.Empty : preselectedUsername.Trim();
        RememberMeCheckBox.IsChecked = signInAutomatically;
        // The handler is attached through the routed TextBoxBase.TextChangedEvent so that typing
        // in the editable combo box's inner text box still refreshes the OK state.
        UsernameBox.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(Credentials_Changed));
        Loaded += (_, _) => {
            UsernameBox.IsDropDownOpen = false;
            UsernameBox.Focus();
        };
        RefreshOkState();
    }

    private readonly string _passportBaseUrl;

    public string Username => UsernameBox.Text.Trim();
    public string Password => PasswordBox.Password;
    public bool SignInAutomatically => RememberMeCheckBox.IsChecked == true;

    private void SignInButton_Click(object sender, RoutedEventArgs e) {
        // This repeats the OK-button rule, so the dialog closes with true only when both fields
        // hold non-whitespace text.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password)) {
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Credentials_Changed(object sender, RoutedEventArgs e) {
        RefreshOkState();
    }

    private void SignUpButton_Click(object sender, RoutedEventArgs e) {
        PassportRegistrationWindow registrationWindow = new(_passportBaseUrl) { Owner = this };
        if (registrationWindow.ShowDialog() != true) {
            return;
        }
        UsernameBox.Text = registrationWindow.RegisteredUsername;
        // Clearing the selection after setting Text stops the new name from being tied to an
        // existing list entry. Remember-me is reset, so the new account is not signed in
        // automatically unless the user checks it again.
        UsernameBox.SelectedItem = null;
        PasswordBox.Password = registrationWindow.RegisteredPassword;
        RememberMeCheckBox.IsChecked = false;
        RefreshOkState();
        MessageBox.Show(this, "Your Mocha Passport account was created. Select OK to sign in now.", "Mocha Passport", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e) {
        MessageBox.Show(this, "Enter your Mocha Passport address and password to sign in to Mocha Messenger Service.", "Mocha Passport", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) {
        DialogResult = false;
        Close();
    }

    private void RefreshOkState() {
        // This tests the raw text rather than the trimmed Username, but whitespace-only input
        // fails either way, so the result matches the guard in SignInButton_Click.
        OkButton.IsEnabled = !string.IsNullOrWhiteSpace(UsernameBox.Text) && !string.IsNullOrWhiteSpace(PasswordBox.Password);
    }
}
