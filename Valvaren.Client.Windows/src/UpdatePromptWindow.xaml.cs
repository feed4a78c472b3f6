/*
 * A WPF dialog with two modes: an update prompt built from version details, or a legal-notice-only
 * prompt built from summary text. The user's choice is exposed as a task from
 * WaitForDecisionAsync, backed by a TaskCompletionSource. The Yes and No buttons and the Closed
 * handler each try to complete that task, and only the first result is kept. Closing is cancelled
 * while the prompt is mandatory or install progress is shown, unless a button or
 * AllowCloseForShutdown has set _allowClose. In update mode, Yes leaves the window open, so the
 * caller can switch it into progress mode and later allow it to close.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Documents = System.Windows.Documents;
using Forms = System.Windows.Forms;
using Valvaren.Protocol;

namespace Valvaren.Client.Windows;

public partial class UpdatePromptWindow : Window
{
    /// <summary>
    /// In legal mode this is !allowDefer, so a legal prompt without Later also blocks closing.
    /// </summary>
    private readonly bool _mandatory;
    private bool _allowClose;
    private bool _isInstallProgressActive;
    private bool _isLegalNoticeOnly;
    private bool _allowDeferredLegalAcknowledge;
    /// <summary>
    /// Also set by an acknowledge in legal mode, not only by an install request.
    /// </summary>
    public bool InstallNowRequested { get; private set; }
    public bool DeferRequested { get; private set; }
    /// <summary>
    /// Completed at most once; later TrySetResult calls are ignored, so the first decision wins.
    /// </summary>
    private readonly TaskCompletionSource<UpdatePromptDecision> _decisionTcs = new();

    public UpdatePromptWindow(
        string currentVersion,
        string availableVersion,
        string updateCategory,
        string changelog,
        bool mandatory,
        string legalNotice,
        string eulaText,
        string privacyPolicyText)
    {
        // Must run before any named element is touched, because it creates those elements.
        InitializeComponent();
        _mandatory = mandatory;

        AvailabilityHeaderText.Text = $"An update is available for this {MochaBuildInfo.ChannelDisplayName} build.";
        CurrentVersionText.Text = $"Current version: {currentVersion}";
        AvailableVersionText.Text = $"Available version: {availableVersion}";
        UpdateTypeText.Text = $"Update type: {updateCategory}";
        SetChangelogMarkdown(string.IsNullOrWhiteSpace(changelog)
            ? "No changelog details were provided for this update."
            : changelog.Trim());
        ConfigureLegalContent(legalNotice, eulaText, privacyPolicyText);
        InstallNoticeText.Text = mandatory
            ? "This update is mandatory and must be installed to continue using this version of Mocha Messenger."
            : "If you choose No, Mocha Messenger will install this update the next time it starts.";

        // A mandatory update offers only the install path; with No hidden, the Closed handler's
        // None result is the only other outcome.
        if (mandatory)
        {
            NoButton.Visibility = Visibility.Collapsed;
            YesButton.Content = "Install Now";
        }

        // Handles closing without a button press, so the awaited task still completes.
        Closed += UpdatePromptWindow_Closed;
    }

    public UpdatePromptWindow(string summaryText, string legalNotice, string eulaText, string privacyPolicyText, bool isUpcomingRelease = false, bool allowDefer = false)
    {
        _decisionTcs = new();
        InitializeComponent();
        // Without deferral the legal prompt counts as mandatory, and OnClosing blocks a plain
        // close.
        _mandatory = !allowDefer;
        _isLegalNoticeOnly = true;
        _allowDeferredLegalAcknowledge = allowDefer;

        Title = isUpcomingRelease
            ? "Mocha Messenger Upcoming Legal Update"
            : "Mocha Messenger Legal Update";
        WindowTitleText.Text = Title;
        AvailabilityHeaderText.Text = isUpcomingRelease
            ? "Mocha Messenger has upcoming legal changes for this version."
            : "Mocha Messenger has updated legal information for this version.";
        CurrentVersionText.Visibility = Visibility.Collapsed;
        AvailableVersionText.Visibility = Visibility.Collapsed;
        UpdateTypeText.Visibility = Visibility.Collapsed;
        ChangelogTab.Header = "Summary";
        SetChangelogMarkdown(string.IsNullOrWhiteSpace(summaryText)
            ? "Review the updated legal information below."
            : summaryText.Trim());
        ConfigureLegalContent(legalNotice, eulaText, privacyPolicyText);
        InstallNoticeText.Text = isUpcomingRelease
            ? "Select I Understand to accept the upcoming legal information now, or Later to be reminded again when it takes effect."
            : "Select I Understand to acknowledge the updated legal information for this version of Mocha Messenger.";
        // Later routes to NoButton_Click, which completes with Defer.
        if (allowDefer)
        {
            NoButton.Visibility = Visibility.Visible;
            NoButton.Content = "Later";
        }
        else
        {
            NoButton.Visibility = Visibility.Collapsed;
        }
        YesButton.Content = "I Understand";
        Closed += UpdatePromptWindow_Closed;
    }


    public

 Task<UpdatePromptDecision> WaitForDecisionAsync()
    {
        return _decisionTcs.Task;
    }

    /// <summary>
    /// Hides the buttons and disables the tabs. From here, closing stays blocked until
    /// AllowCloseForShutdown, even for an optional update.
    /// </summary>
    public void EnterInstallProgressMode(string statusText, bool isIndeterminate = true, double? progressPercent = null)
    {
        _isInstallProgressActive = true;
        ButtonPanel.Visibility = Visibility.Collapsed;
        InstallNoticeText.Visibility = Visibility.Collapsed;
        InstallProgressPanel.Visibility = Visibility.Visible;
        DetailsTabControl.IsEnabled = false;
        SetInstallProgress(statusText, isIndeterminate, progressPercent);
    }

    public void SetInstallProgress(string statusText, bool isIndeterminate = true, double? progressPercent = null)
    {
        InstallProgressText.Text = string.IsNullOrWhiteSpace(statusText)
            ? "Preparing update..."
            : statusText.Trim();
        InstallProgressBar.IsIndeterminate = isIndeterminate;
        if (!isIndeterminate)
        {
            // Clamped to 0–100: a value of 120 shows as 100, and null shows as 0.
            InstallProgressBar.Value = Math.Clamp(progressPercent ?? 0, 0, 100);
        }
        else
        {
            // Reset so a later switch to determinate mode does not start from a stale value.
            InstallProgressBar.Value = 0;
        }
    }

    public void AllowCloseForShutdown()
    {
        _allowClose = true;
    }

    private void SetChangelogMarkdown(string markdown)
    {
        ChangelogViewer.Document = MarkdownFlowDocumentBuilder.Build(markdown);
        // Puts the caret at the start so the changelog opens at its top.
        ChangelogViewer.CaretPosition = ChangelogViewer.Document.ContentStart;
    }

    private void ConfigureLegalContent(string legalNotice, string eulaText, string privacyPolicyText)
    {
        var hasEula = !string.IsNullOrWhiteSpace(eulaText);
        var hasPrivacy = !string.IsNullOrWhiteSpace(privacyPolicyText);
        var hasLegalContent = hasEula || hasPrivacy;

        if (hasEula)
        {
            EulaTextBox.Text = eulaText.Trim();
            EulaTab.Visibility = Visibility.Visible;
        }

        if (hasPrivacy)
        {
            PrivacyTextBox.Text = privacyPolicyText.Trim();
            PrivacyTab.Visibility = Visibility.Visible;
        }

        // With no EULA, no privacy text and no notice, the notice is hidden and the changelog tab
        // stays selected.
        if (!hasLegalContent && string.IsNullOrWhiteSpace(legalNotice))
        {
            LegalNoticeText.Visibility = Visibility.Collapsed;
            DetailsTabControl.SelectedItem = ChangelogTab;
            return;
        }

        LegalNoticeText.Text = !string.IsNullOrWhiteSpace(legalNotice)
            ? legalNotice.Trim()
            : BuildDefaultLegalNotice(hasEula, hasPrivacy);
        LegalNoticeText.Visibility = Visibility.Visible;
        // The EULA tab is preferred over the privacy tab; the changelog is selected only when a
        // notice exists without either document.
        DetailsTabControl.SelectedItem = hasEula ? EulaTab : (hasPrivacy ? PrivacyTab : ChangelogTab);
    }

    private string BuildDefaultLegalNotice(bool hasEula, bool hasPrivacy)
    {
        // Only called when legalNotice is blank, and then at least one document is present, so the
        // default arm is reached only for privacy text alone.
        var legalDescription = (hasEula, hasPrivacy) switch
        {
            (true, true) => "an updated End User License Agreement and Privacy Policy",
            (true, false) => "an updated End User License Agreement",
            _ => "an updated Privacy Policy"
        };
        if (_isLegalNoticeOnly)
        {
            return $"Mocha Messenger has updated {legalDescription}. Review the latest terms below.";
        }

        // Names whichever label the Yes button carries for this prompt, so the notice matches the
        // button the user sees.
        var continueLabel = _mandatory ? "Install Now" : "Yes";
        return $"This update includes {legalDescription}. By selecting {continueLabel}, you agree to the updated terms.";
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Neither a mandatory prompt nor an active install can be dismissed by the user; only
        // _allowClose lets the close go ahead.
        if ((_mandatory || _isInstallProgressActive) && !_allowClose)
        {
            e.Cancel = true;
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// In update mode the window stays open after Yes, so the caller can call
    /// EnterInstallProgressMode on it.
    /// </summary>
    private void YesButton_Click(object sender, RoutedEventArgs e)
    {
        InstallNowRequested = true;
        _decisionTcs.TrySetResult(_isLegalNoticeOnly
            ? UpdatePromptDecision.Acknowledge
            : UpdatePromptDecision.InstallNow);
        if (_isLegalNoticeOnly)
        {
            _allowClose = true;
            Close();
        }
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
        DeferRequested = true;
        // Set before Close so that OnClosing does not cancel this close.
        _allowClose = true;
        _decisionTcs.TrySetResult(UpdatePromptDecision.Defer);
        Close();
    }

    private void UpdatePromptWindow_Closed(object? sender, EventArgs e)
    {
        // Closing without a button press gives Defer when a legal prompt allows Later; otherwise
        // it gives None, for example when an optional update's window is closed directly.
        if (!_decisionTcs.Task.IsCompleted)
        {
            _decisionTcs.TrySetResult(_allowDeferredLegalAcknowledge
                ? UpdatePromptDecision.Defer
                : UpdatePromptDecision.None);
        }

        // Re-enables the owner window when the dialog closes.
        if (Owner is not null)
        {
            Owner.IsEnabled = true;
        }
    }
}

/// <summary>
/// None means the window closed without a choice being made.
/// </summary>
public enum UpdatePromptDecision
{
    None,
    InstallNow,
    Defer,
    Acknowledge
}
