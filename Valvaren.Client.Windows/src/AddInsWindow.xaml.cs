/*
 * A dialog that binds a fixed in-memory list of catalog entries, seeded with one placeholder, to a
 * list box; closing is its only action.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Valvaren.Client.Windows;

public partial class AddInsWindow : Window
{
    private readonly ObservableCollection<AddInCatalogEntry> _entries =
    [
        new AddInCatalogEntry
        {
            Name = "Community Plug-ins",
            Description = "Future Mocha Messenger plug-ins and companion add-ins will appear here.",
        },
    ];

    public AddInsWindow()
    {
        InitializeComponent();
        // Binding the observable collection means any later changes to it would show in the list.
        AddInListBox.ItemsSource = _entries;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}

internal sealed class AddInCatalogEntry
{
    public required string Name { get; init; }

    public required string Description { get; init; }
}
