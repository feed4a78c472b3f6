/*
 * A bindable WPF roster contact that holds identity strings, a presence code, a block flag and
 * social handles, and raises PropertyChanged so bound views refresh. Every setter goes through
 * SetField, which notifies only on a real change. Setters then also raise notifications for the
 * computed properties that read the changed field. Changing Status or IsBlocked rebuilds the
 * status image from the asset catalog, and Status also picks the colour brush.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

public class RosterEntry : INotifyPropertyChanged
{
    private string _userId = string.Empty;
    private string _username = string.Empty;
    private string _displayName = string.Empty;
    private string _alias = string.Empty;
    private string _personalMessage = string.Empty;
    /// <summary>
    /// The initial "FLN" matches the gray brush and the "FLN" image below, so a new entry is
    /// consistent without the Status setter ever running.
    /// </summary>
    private string _status = "FLN";
    private bool _isBlocked;
    private IReadOnlyList<Valvaren.Protocol.SocialHandleEntry> _socialHandles = System.Array.Empty<Valvaren.Protocol.SocialHandleEntry>();
    private SolidColorBrush _statusColor = Brushes.Gray;
    /// <summary>
    /// Uses the same arguments as RefreshStatusImage's "FLN" branch with IsBlocked false.
    /// </summary>
    private ImageSource? _statusImage = MochaClientAssetCatalog.TryGetStatusImage("FLN", false, false, false);

    public event PropertyChangedEventHandler? PropertyChanged;

    public string UserId
    {
        get => _userId;
        set => SetField(ref _userId, value);
    }

    public string Username
    {
        get => _username;
        set
        {
            if (SetField(ref _username, value))
            {
                OnPropertyChanged(nameof(PrimaryName));
                OnPropertyChanged(nameof(BuddyListPrimaryText));
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }

    public string DisplayName
    {
        get => _displayName;
        set
        {
            if (SetField(ref _displayName, value))
            {
                OnPropertyChanged(nameof(PrimaryName));
                OnPropertyChanged(nameof(BuddyListPrimaryText));
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }

    public string Alias
    {
        get => _alias;
        set
        {
            // SecondaryText is not re-notified here because it never reads Alias.
            if (SetField(ref _alias, value))
            {
                OnPropertyChanged(nameof(PrimaryName));
                OnPropertyChanged(nameof(BuddyListPrimaryText));
            }
        }
    }

    /// <summary>
    /// Priority is a custom alias, then display name, then any non-blank alias, then username.
    /// Example: alias "BOB", username "bob", blank display name gives "BOB" through the last step,
    /// not the first.
    /// </summary>
    public string PrimaryName
    {
        get
        {
            if (HasCustomAlias())
            {
                return Alias;
            }

            if (!string.IsNullOrWhiteSpace(DisplayName))
            {
                return DisplayName;
            }

            return string.IsNullOrWhiteSpace(Alias) ? Username : Alias;
        }
    }

    public string BuddyListPrimaryText
    {
        get
        {
            var primaryName = PrimaryName;
            // Example: PrimaryName "Ann" with Status "AWY" gives "Ann (Away)". NLN, FLN, HDN and
            // unrecognised codes label as Online or Offline, so they get no suffix.
            if (!ShouldShowStatusSuffix())
            {
                return primaryName;
            }

            return $"{primaryName} ({StatusLabel})";
        }
    }

    public string PersonalMessage
    {
        get => _personalMessage;
        set
        {
            if (SetField(ref _personalMessage, value))
            {
                OnPropertyChanged(nameof(SecondaryText));
            }
        }
    }

    /// <summary>
    /// Falls back to Username, so both the Username and PersonalMessage setters notify this.
    /// </summary>
    public string SecondaryText =>
        string.IsNullOrWhiteSpace(PersonalMessage)
            ? Username
            : PersonalMessage;

    public string Status
    {
        get => _status;
        set
        {
            if (SetField(ref _status, value))
            {
                // Any code not listed, including "IDL", gets SteelBlue.
                StatusColor = value switch
                {
                    "NLN" => Brushes.ForestGreen,
                    "AWY" or "BRB" => Brushes.Goldenrod,
                    "BSY" => Brushes.IndianRed,
                    "PHN" => Brushes.DarkOrange,
                    "LUN" => Brushes.Peru,
                    "HDN" or "FLN" => Brushes.Gray,
                    _ => Brushes.SteelBlue
                };
                // Runs after SetField has stored the new value, because RefreshStatusImage reads
                // Status.
                RefreshStatusImage();
                OnPropertyChanged(nameof(IsOnline));
                OnPropertyChanged(nameof(StatusLabel));
                OnPropertyChanged(nameof(BuddyListPrimaryText));
            }
        }
    }

    public bool IsBlocked
    {
        get => _isBlocked;
        set
        {
            if (SetField(ref _isBlocked, value))
            {
                RefreshStatusImage();
            }
        }
    }

    public IReadOnlyList<Valvaren.Protocol.SocialHandleEntry> SocialHandles
    {
        get => _socialHandles;
        // Null is stored as an empty array, so readers never see null.
        set => SetField(ref _socialHandles, value ?? System.Array.Empty<Valvaren.Protocol.SocialHandleEntry>());
    }

    public SolidColorBrush StatusColor
    {
        get => _statusColor;
        set => SetField(ref _statusColor, value);
    }

    public ImageSource? StatusImage
    {
        get => _statusImage;
        set => SetField(ref _statusImage, value);
    }

    /// <summary>
    /// True for every code except FLN and HDN, including unrecognised ones, which StatusLabel still
    /// shows as "Offline".
    /// </summary>
    public bool IsOnline => Status is not "FLN" and not "HDN";

    public string StatusLabel => Status switch
    {
        "NLN" => "Online",
        "AWY" => "Away",
        "BRB" => "Be Right Back",
        "BSY" => "Busy",
        "IDL" => "Idle",
        "PHN" => "On The Phone",
        "LUN" => "Out To Lunch",
        "HDN" => "Offline",
        _ => "Offline"
    };

    /// <summary>
    /// Uses default equality, which is ordinal for strings and reference equality for brushes and
    /// images. The caller's property name is filled in by the compiler. Returns true only when it
    /// stored a new value, so callers can chain dependent notifications.
    /// </summary>
    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>
    /// The comparisons ignore case, so an alias differing only in case from Username or DisplayName
    /// is not custom.
    /// </summary>
    private bool HasCustomAlias()
    {
        return !string.IsNullOrWhiteSpace(Alias)
            && !string.Equals(Alias, Username, System.StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Alias, DisplayName, System.StringComparison.OrdinalIgnoreCase);
    }

    private bool ShouldShowStatusSuffix()
    {
        return !string.IsNullOrWhiteSpace(PrimaryName)
            && !string.Equals(StatusLabel, "Online", System.StringComparison.OrdinalIgnoreCase)
            && !string.Equals(StatusLabel, "Offline", System.StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshStatusImage()
    {
        // The second argument is false only for "FLN". The block flag is passed through in all
        // three branches.
        StatusImage = Status switch
        {
            "FLN" => MochaClientAssetCatalog.TryGetStatusImage("FLN", false, false, IsBlocked),
            "HDN" => MochaClientAssetCatalog.TryGetStatusImage("HDN", true, false, IsBlocked),
            _ => MochaClientAssetCatalog.TryGetStatusImage(Status, true, false, IsBlocked)
        };
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Without subscribers this does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
