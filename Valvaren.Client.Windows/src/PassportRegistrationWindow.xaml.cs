/*
 * Collects a username (an e-mail address), an optional display name and a confirmed password, then
 * posts them as JSON over HTTPS to the Passport registration endpoint, using an embedded root
 * certificate. Every input change re-runs the validation that enables or disables the Create
 * button and resets the status hint. A click disables the inputs and sends the request. Any 2xx
 * status closes the dialog with a true result. Other statuses, TLS failures and other exceptions
 * leave it open with a message in the status line and the inputs enabled again.
 */
using System;
using System.Security.Authentication;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Valvaren.Client.Windows;

public partial class PassportRegistrationWindow : Window
{
    private Uri PassportRegistrationEndpoint { get; }

    private readonly System.Security.Cryptography.X509Certificates.X509Certificate2 _mochaRootCa;

    public PassportRegistrationWindow(string passportBaseUrl)
    {
        InitializeComponent();
        // TrimEnd strips every trailing slash, so both "base/" and "base//" become
        // "base/api/messenger/register".
        PassportRegistrationEndpoint = new(passportBaseUrl.TrimEnd('/') + "/api/messenger/register");
        // Falls back to the silhouette image when no logo is available; if both return null the
        // image stays empty.
        PassportLogoImage.Source = MochaClientAssetCatalog.TryGetPassportLogoImage()
            ?? MochaClientAssetCatalog.TryGetPassportSilhouetteImage();
        _mochaRootCa = MochaClientCertificates.LoadEmbeddedRootCertificate();
        // Sets the initial button state and hint before any Input_Changed event has fired.
        RefreshCreateState();
    }

    public string RegisteredUsername => UsernameBox.Text.Trim();

    public string RegisteredPassword => PasswordBox.Password;

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        // Rechecks validation in case the click arrives while the fields no longer pass.
        if (!CanSubmit())
        {
            return;
        }

        SetBusyState(true, "Creating your Mocha Passport...");
        try
        {
            var apiClient = new MochaHttpsJsonClient(_mochaRootCa, null);
            // A blank display name is replaced by the trimmed username, so displayName is never
            // empty, since CanSubmit requires a non-blank username.
            var response = await apiClient.PostJsonAsync(
                PassportRegistrationEndpoint,
                new
                {
                    username = RegisteredUsername,
                    password = RegisteredPassword,
                    displayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text)
                        ? RegisteredUsername
                        : DisplayNameBox.Text.Trim()
                });
            if (response.StatusCode is >= 200 and < 300)
            {
                DialogResult = true;
                Close();
                return;
            }

            StatusText.Text = BuildFailureMessage(response);
        }
        catch (AuthenticationException exception)
        {
            StatusText.Text = "Could not establish a trusted HTTPS session with Mocha Passport. " + exception.Message;
        }
        catch (Exception exception)
        {
            StatusText.Text = MochaNetworkExceptionFormatter.DescribeConnectionFailure(exception, "Mocha Passport", PassportRegistrationEndpoint);
        }
        finally
        {
            // Runs after success, failure or exception alike, re-enabling the inputs while keeping
            // whichever message was written above.
            SetBusyState(false, StatusText.Text);
        }
    }

    private void Input_Changed(object sender, RoutedEventArgs e)
        => RefreshCreateState();

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(
            this,
            "Enter the e-mail address you want to use for Mocha Passport, then choose a password with at least 6 characters.",
            "Mocha Passport",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void RefreshCreateState()
    {
        CreateButton.IsEnabled = CanSubmit();
        // The mismatch hint appears only once the confirm box has non-blank text. Either hint
        // overwrites any earlier failure message.
        if (!string.IsNullOrWhiteSpace(ConfirmPasswordBox.Password) &&
            !string.Equals(PasswordBox.Password, ConfirmPasswordBox.Password, StringComparison.Ordinal))
        {
            StatusText.Text = "The passwords do not match yet.";
            return;
        }

        StatusText.Text = "Your e-mail address becomes your Mocha Passport sign-in name.";
    }

    /// <summary>
    /// Requires all three fields to be non-blank and the passwords to match exactly,
    /// case-sensitively. Length limits are left to the server.
    /// </summary>
    private bool CanSubmit()
        => !string.IsNullOrWhiteSpace(UsernameBox.Text)
            && !string.IsNullOrWhiteSpace(PasswordBox.Password)
            && !string.IsNullOrWhiteSpace(ConfirmPasswordBox.Password)
            && string.Equals(PasswordBox.Password, ConfirmPasswordBox.Password, StringComparison.Ordinal);

    private void SetBusyState(bool isBusy, string statusMessage)
    {
        UsernameBox.IsEnabled = !isBusy;
        DisplayNameBox.IsEnabled = !isBusy;
        PasswordBox.IsEnabled = !isBusy;
        ConfirmPasswordBox.IsEnabled = !isBusy;
        // Even when not busy, Create stays disabled unless the fields still validate.
        CreateButton.IsEnabled = !isBusy && CanSubmit();
        StatusText.Text = statusMessage;
    }

    /// <summary>
    /// Maps known "error" codes in the JSON body to friendly text. A missing property, unknown
    /// code, non-string value or unparseable body all fall back to the generic text, so status 500
    /// gives "…could not create the account (500)."
    /// </summary>
    private static string BuildFailureMessage(MochaHttpResponse response)
    {
        var message = $"Mocha Passport could not create the account ({response.StatusCode}).";
        try
        {
            using var document = JsonDocument.Parse(response.Body);
            if (!document.RootElement.TryGetProperty("error", out var errorProperty))
            {
                return message;
            }

            var errorValue = errorProperty.GetString();
            return errorValue switch
            {
                "USERNAME_TAKEN" => "That e-mail address is already registered with Mocha Passport.",
                "USERNAME_OR_PASSWORD_TOO_SHORT" => "Use an e-mail address with at least 3 characters and a password with at least 6 characters.",
                _ => message
            };
        }
        catch
        {
            return message;
        }
    }
}
