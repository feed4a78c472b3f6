/*
 * A four-page wizard dialog that collects one contact address. The `_pageIndex` field alone
 * decides which page panel is visible and which buttons are enabled. Each navigation handler
 * computes a new index and then calls `ApplyPage`. `ApplyPage` toggles the panels, refreshes the
 * review text and calls `UpdateButtons`. Finish exposes the trimmed address through
 * `EnteredAddress`.
 */
using System.Windows;

namespace Valvaren.Client.Windows;

public partial class AddContactWizardWindow : Window
{
    /// <summary>
    /// These four indices match the four panels toggled in `ApplyPage`, and the Next/Back switches
    /// move between them.
    /// </summary>
    private const int ChoicePageIndex = 0;
    private const int AddressPageIndex = 1;
    private const int SearchPageIndex = 2;
    private const int ReviewPageIndex = 3;

    /// <summary>
    /// Starts at 0, which is the choice page.
    /// </summary>
    private int _pageIndex;

    public AddContactWizardWindow()
    {
        InitializeComponent();
        HeaderIconImage.Source = MochaClientAssetCatalog.TryGetApplicationIconImage();
        // Runs once at construction so that only the choice page shows and the button states
        // already match it.
        ApplyPage();
    }

    public string? EnteredAddress { get; private set; }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        // From the choice page, a checked by-address option goes to page 1, otherwise to page 2;
        // page 1 goes to 3; pages 2 and 3 stay unchanged.
        _pageIndex = _pageIndex switch
        {
            ChoicePageIndex => ByAddressOption.IsChecked == true ? AddressPageIndex : SearchPageIndex,
            AddressPageIndex => ReviewPageIndex,
            _ => _pageIndex,
        };

        ApplyPage();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Review returns to the address page because the review page is reached only from the
        // address page; every other page falls back to the choice page.
        _pageIndex = _pageIndex switch
        {
            ReviewPageIndex => AddressPageIndex,
            AddressPageIndex => ChoicePageIndex,
            SearchPageIndex => ChoicePageIndex,
            _ => ChoicePageIndex,
        };

        ApplyPage();
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        EnteredAddress = AddressBox.Text.Trim();
        // A blank or whitespace-only address yields false, so the caller sees the same result as
        // Cancel, yet `EnteredAddress` still holds an empty string.
        DialogResult = !string.IsNullOrWhiteSpace(EnteredAddress);
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void AddressBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Mirror the entered value onto the final review page immediately so the user can verify it
        // before the Apply button becomes available.
        ReviewAddressText.Text = AddressBox.Text.Trim();
        // Re-evaluated on each keystroke so Next and Finish enable as soon as the text becomes
        // non-blank, without a page change.
        UpdateButtons();
    }

    private void ApplyPage()
    {
        ChoicePage.Visibility = _pageIndex == ChoicePageIndex ? Visibility.Visible : Visibility.Collapsed;
        AddressPage.Visibility = _pageIndex == AddressPageIndex ? Visibility.Visible : Visibility.Collapsed;
        SearchPage.Visibility = _pageIndex == SearchPageIndex ? Visibility.Visible : Visibility.Collapsed;
        ReviewPage.Visibility = _pageIndex == ReviewPageIndex ? Visibility.Visible : Visibility.Collapsed;

        ReviewAddressText.Text = AddressBox.Text.Trim();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        // Whitespace-only text counts as no address, which agrees with the trimming done in
        // Finish.
        var hasAddress = !string.IsNullOrWhiteSpace(AddressBox.Text);
        BackButton.IsEnabled = _pageIndex != ChoicePageIndex;
        // On the search and review pages Next stays disabled; on the address page it needs
        // non-blank text.
        NextButton.IsEnabled = _pageIndex switch
        {
            ChoicePageIndex => true,
            AddressPageIndex => hasAddress,
            _ => false,
        };
        FinishButton.IsEnabled = _pageIndex == ReviewPageIndex && hasAddress;
    }
}
