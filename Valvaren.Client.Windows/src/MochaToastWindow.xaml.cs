using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Valvaren.Client.Windows;

/// <summary>
/// A button on a toast, such as Accept or Decline on a call toast.
/// </summary>
internal sealed record MochaToastAction(string Label, Action Invoke);

/// <summary>
/// MochaToastService places the toast; the window only slides in, runs its actions and closes
/// itself.
/// </summary>
internal partial class MochaToastWindow : Window
{
    /// <summary>
    /// Toasts shown without an interval of their own close after this long.
    /// </summary>
    private static readonly TimeSpan DefaultAutoCloseInterval = TimeSpan.FromSeconds(7);
    private static readonly Duration AnimationDuration = new(TimeSpan.FromMilliseconds(250));
    private const double SlideInDistance = 24;
    private readonly Action? _openAction;
    private readonly DispatcherTimer _autoCloseTimer;

    public MochaToastWindow(
        string bodyText,
        ImageSource? icon,
        ImageSource? sideImage,
        Action? openAction,
        IReadOnlyList<MochaToastAction>? actions,
        TimeSpan? autoCloseInterval)
    {
        InitializeComponent();
        _openAction = openAction;
        BodyText.Text = bodyText;
        ToastIconImage.Source = icon;
        ToastSideImage.Source = sideImage;
        if (openAction is not null)
        {
            BodyArea.Cursor = Cursors.Hand;
        }

        foreach (var action in actions ?? [])
        {
            var button = new Button { Content = action.Label, MinWidth = 72, Margin = new Thickness(6, 0, 0, 0) };
            button.Click += (_, _) =>
            {
                BeginClose();
                action.Invoke();
            };
            ActionPanel.Children.Add(button);
        }

        ActionPanel.Visibility = ActionPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The toast stays invisible until the service gives it a position and it animates in.
        Opacity = 0;
        _autoCloseTimer = new DispatcherTimer { Interval = autoCloseInterval ?? DefaultAutoCloseInterval };
        _autoCloseTimer.Tick += (_, _) => BeginClose();
        Loaded += (_, _) => _autoCloseTimer.Start();
    }

    /// <summary>
    /// Raised when the toast starts closing, so the stack closes its gap before the fade ends.
    /// </summary>
    public event EventHandler? LayoutChanged;

    public bool IsClosing { get; private set; }

    public bool HasAnimatedIn { get; private set; }

    public void UpdateScreenPosition(double x, double y, bool animateIn)
    {
        if (IsClosing)
        {
            return;
        }

        Left = x;
        if (!animateIn)
        {
            // Clearing the animation lets the new base value show at once.
            BeginAnimation(TopProperty, null);
            Top = y;
            return;
        }

        HasAnimatedIn = true;
        Top = y;
        BeginAnimation(TopProperty, new DoubleAnimation(y + SlideInDistance, y, AnimationDuration));
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, AnimationDuration));
    }

    protected override void OnClosed(EventArgs e)
    {
        IsClosing = true;
        _autoCloseTimer.Stop();
        base.OnClosed(e);
    }

    private void BeginClose()
    {
        if (IsClosing)
        {
            return;
        }

        IsClosing = true;
        _autoCloseTimer.Stop();
        LayoutChanged?.Invoke(this, EventArgs.Empty);
        var fadeOut = new DoubleAnimation(0, AnimationDuration);
        fadeOut.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fadeOut);
    }

    private void BodyArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        BeginClose();
        _openAction?.Invoke();
    }
}
