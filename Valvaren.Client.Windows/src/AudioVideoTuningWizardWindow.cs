/*
 * Walks the user through eight pages of camera, audio device, speaker and microphone setup,
 * editing a sanitized copy of the options passed in and exposing the result through SavedOptions.
 * ShowPage handles every page change: it stops any running camera preview, speaker test or
 * microphone monitor, then starts only what the new page needs, chosen by page index. Combo box
 * and slider handlers restart media only while their page is visible. Speaker changes are
 * debounced through a 200 ms timer, and microphone level events are merged into one pending
 * dispatcher update that also lowers the microphone slider on loud input. Finish writes the
 * choices back, sanitizes them and closes with DialogResult true, while Cancel leaves SavedOptions
 * as the initial copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Valvaren.Client.Windows;

public partial class AudioVideoTuningWizardWindow : System.Windows.Window
{
    /// <summary>
    /// A combo box entry. A null Id marks the "None" entry, and every check for "a real device is
    /// selected" tests Id rather than Name.
    /// </summary>
    private sealed record DeviceChoice(string Name, int? Id)
    {
        /// <summary>
        /// The combo boxes display items through ToString, so this makes the device name the
        /// visible text.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// The order fixes the page indices: 2 is the camera preview, 5 the speaker test and 6 the
    /// microphone test. ShowPage and the selection handlers compare against these numbers, so
    /// reordering the array means updating them.
    /// </summary>
    private readonly System.Windows.FrameworkElement[] _pages;
    private readonly MochaClientOptions _workingCopy;
    /// <summary>
    /// Used as a one-shot debounce for speaker test restarts. Each tick stops the timer, so it
    /// fires at most once per queue.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _speakerRestartTimer;
    private readonly MochaCameraPreviewPanel _cameraPreviewPanel = new();
    private readonly MochaSpeakerTestPlayer _speakerTestPlayer = new();
    private readonly MochaMicrophoneLevelMonitor _microphoneMonitor = new();
    private readonly List<Border> _microphoneMeterSegments = new();
    private int _currentPageIndex;
    /// <summary>
    /// Written by every level event; the dispatcher callback reads it so that it shows only the
    /// newest level.
    /// </summary>
    private float _latestMicrophoneLevel;
    private bool _speakerRestartPending;
    /// <summary>
    /// True while a meter update is already posted to the dispatcher, so level events that arrive
    /// in the meantime only overwrite _latestMicrophoneLevel.
    /// </summary>
    private bool _microphoneUiUpdateQueued;
    /// <summary>
    /// Starts at MinValue so the first loud reading can lower the slider at once, without waiting
    /// 250 ms.
    /// </summary>
    private DateTime _lastMicrophoneAdjustmentUtc = DateTime.MinValue;

    public AudioVideoTuningWizardWindow(MochaClientOptions options)
    {
        InitializeComponent();

        // The working copy is cloned from the sanitized input. The wizard's edits then stay off
        // the caller's options object until Finish.
        _workingCopy = MochaClientOptions.Sanitize(options).Clone();
        // A separate clone, so Cancel or closing the window returns options equal to the sanitized
        // input rather than half-edited values.
        SavedOptions = _workingCopy.Clone();
        _pages =
        [
            WelcomePage,
            CameraSelectionPage,
            CameraPreviewPage,
            PlacementPage,
            AudioDevicePage,
            SpeakerTestPage,
            MicrophoneTestPage,
            FinishPage
        ];

        CameraPreviewHost.Child = _cameraPreviewPanel;
        _speakerTestPlayer.PlaybackCompleted += SpeakerTestPlayer_PlaybackCompleted;
        _microphoneMonitor.LevelChanged += MicrophoneMonitor_LevelChanged;
        // The timer must exist before ShowPage(0), because ShowPage calls StopInteractiveMedia,
        // which stops this timer.
        _speakerRestartTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(200)
        };
        _speakerRestartTimer.Tick += SpeakerRestartTimer_Tick;

        BuildMicrophoneMeter();
        // Items must be loaded before LoadSavedSelections, which searches comboBox.Items.
        // _currentPageIndex is still 0 here, so any selection handler that runs during loading
        // starts no media.
        LoadDeviceChoices();
        LoadSavedSelections();
        RefreshDeviceSelectionTooltips();
        ShowPage(0);
    }

    public MochaClientOptions SavedOptions { get; private set; }

    protected override void OnClosed(EventArgs eventArgs)
    {
        // Media is stopped while the handlers are still attached. Only after that are the events
        // unsubscribed and the objects disposed.
        StopInteractiveMedia();
        _speakerRestartTimer.Stop();
        _speakerRestartTimer.Tick -= SpeakerRestartTimer_Tick;
        _speakerTestPlayer.PlaybackCompleted -= SpeakerTestPlayer_PlaybackCompleted;
        _microphoneMonitor.LevelChanged -= MicrophoneMonitor_LevelChanged;
        _speakerTestPlayer.Dispose();
        _microphoneMonitor.Dispose();
        _cameraPreviewPanel.Dispose();
        base.OnClosed(eventArgs);
    }

    private void LoadDeviceChoices()
    {
        CameraComboBox.ItemsSource = CreateChoices(
            "None",
            MochaLegacyMediaDevices.EnumerateVideoDevices().Select(device => new DeviceChoice(device.Name, device.Id)));
        MicrophoneComboBox.ItemsSource = CreateChoices(
            "None",
            MochaLegacyMediaDevices.EnumerateAudioInputDevices().Select(device => new DeviceChoice(device.Name, device.Id)));
        SpeakerComboBox.ItemsSource = CreateChoices(
            "None",
            MochaLegacyMediaDevices.EnumerateAudioOutputDevices().Select(device => new DeviceChoice(device.Name, device.Id)));
    }

    private void LoadSavedSelections()
    {
        SelectChoiceByName(CameraComboBox, _workingCopy.PreferredCameraName);
        SelectChoiceByName(MicrophoneComboBox, _workingCopy.PreferredMicrophoneName);
        SelectChoiceByName(SpeakerComboBox, _workingCopy.PreferredSpeakerName);
        UseHeadphonesCheckBox.IsChecked = _workingCopy.UseHeadphonesForTuning;
        SpeakerVolumeSlider.Value = _workingCopy.SpeakerTestVolumePercent;
        // A stored value of 0 or less is treated as unset and shows as 100.
        MicrophoneAdjustmentSlider.Value = _workingCopy.MicrophoneAdjustmentPercent > 0 ? _workingCopy.MicrophoneAdjustmentPercent : 100;
    }

    private void ShowPage(int pageIndex)
    {
        // An out-of-range index snaps to the nearest page, for example -1 to 0 and 8 to 7.
        pageIndex = Math.Clamp(pageIndex, 0, _pages.Length - 1);
        // Stopping first means leaving a page always ends its preview, test or monitor before the
        // next page starts its own.
        StopInteractiveMedia();

        for (var index = 0; index < _pages.Length; index++)
        {
            _pages[index].Visibility = index == pageIndex
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        _currentPageIndex = pageIndex;
        BackButton.IsEnabled = pageIndex > 0;
        // On the last page the same button reads "Finish", and NextButton_Click then saves instead
        // of advancing.
        NextButton.Content = pageIndex == _pages.Length - 1 ? "Finish" : "Next >";

        switch (pageIndex)
        {
            case 2:
                StartCameraPreview();
                break;
            case 5:
                SpeakerTestButton.Content = "Click to Test Speakers";
                break;
            case 6:
                StartMicrophoneMonitor();
                break;
        }
    }

    private void BuildMicrophoneMeter()
    {
        MicrophoneMeterGrid.Children.Clear();
        _microphoneMeterSegments.Clear();
        // Builds a fixed 20-segment meter. UpdateMicrophoneMeter and GetMeterBrush depend on that
        // count.
        for (var index = 0; index < 20; index++)
        {
            var segment = new Border
            {
                Margin = new System.Windows.Thickness(0.5, 0, 0.5, 0),
                Background = System.Windows.Media.Brushes.White
            };
            _microphoneMeterSegments.Add(segment);
            MicrophoneMeterGrid.Children.Add(segment);
        }
    }

    private void UpdateMicrophoneMeter(float level)
    {
        // Rounds up, so any non-zero level lights at least one segment. For example, 0.01 × 20 =
        // 0.2 lights 1 segment and 0.5 lights 10. Levels above 1 clamp to all 20, and negative
        // levels clamp to 0.
        var activeSegments = Math.Clamp((int)Math.Ceiling(level * _microphoneMeterSegments.Count), 0, _microphoneMeterSegments.Count);
        for (var index = 0; index < _microphoneMeterSegments.Count; index++)
        {
            _microphoneMeterSegments[index].Background = index < activeSegments
                ? GetMeterBrush(index)
                : System.Windows.Media.Brushes.White;
        }
    }

    /// <summary>
    /// Splits the meter into three colour bands by segment index: 0–13, 14–17 and 18–19. A new
    /// brush is built for each lit segment on every update.
    /// </summary>
    private static System.Windows.Media.Brush GetMeterBrush(int index)
    {
        if (index >= 14 && index < 18)
        {
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(224, 196, 16));
        }

        if (index >= 18)
        {
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(208, 32, 32));
        }

        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 178, 33));
    }

    private void StartCameraPreview()
    {
        var selectedChoice = CameraComboBox.SelectedItem as DeviceChoice;
        // This covers both no selection and the "None" entry, because neither has an int Id.
        if (selectedChoice?.Id is not int cameraDeviceId)
        {
            CameraPreviewStatusText.Text = "No camera selected.";
            CameraPreviewStatusText.Visibility = System.Windows.Visibility.Visible;
            return;
        }

        if (_cameraPreviewPanel.ConnectDevice(cameraDeviceId))
        {
            CameraPreviewStatusText.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        CameraPreviewStatusText.Text = "Mocha Messenger could not show a live preview for this camera.";
        CameraPreviewStatusText.Visibility = System.Windows.Visibility.Visible;
    }

    private void StartMicrophoneMonitor()
    {
        // Clears the meter first so bars from a previous device or page do not stay lit while the
        // new device starts or fails.
        UpdateMicrophoneMeter(0f);
        var selectedChoice = MicrophoneComboBox.SelectedItem as DeviceChoice;
        if (selectedChoice?.Id is not int microphoneDeviceId)
        {
            MicrophoneStatusText.Text = "Choose a microphone to test its level.";
            return;
        }

        // The false branch catches a device that fails to start, which is different from having no
        // device selected.
        if (_microphoneMonitor.Start(microphoneDeviceId, 11025u, 20))
        {
            MicrophoneStatusText.Text = "Speak in a normal voice. The wizard will lower the microphone level if it gets too hot.";
            return;
        }

        MicrophoneStatusText.Text = "Mocha Messenger could not start the selected microphone.";
    }

    private void StopInteractiveMedia()
    {
        _cameraPreviewPanel.Disconnect();
        // Cancels any debounced speaker restart, so a pending tick on another page does nothing.
        _speakerRestartPending = false;
        _speakerRestartTimer.Stop();
        _speakerTestPlayer.Stop();
        _microphoneMonitor.Stop();
        SpeakerTestButton.Content = "Click to Test Speakers";
        CameraPreviewStatusText.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void NextButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // On the last page Next acts as Finish. Otherwise it moves one page forward.
        if (_currentPageIndex >= _pages.Length - 1)
        {
            SaveSelectionsAndClose();
            return;
        }

        ShowPage(_currentPageIndex + 1);
    }

    private void BackButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_currentPageIndex <= 0)
        {
            return;
        }

        ShowPage(_currentPageIndex - 1);
    }

    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void SaveSelectionsAndClose()
    {
        var selectedCamera = CameraComboBox.SelectedItem as DeviceChoice;
        var selectedMicrophone = MicrophoneComboBox.SelectedItem as DeviceChoice;
        var selectedSpeaker = SpeakerComboBox.SelectedItem as DeviceChoice;

        // The "None" entry or an empty selection is stored as an empty name. SelectChoiceByName
        // then falls back to the first real device the next time the wizard opens.
        _workingCopy.PreferredCameraName = selectedCamera?.Id is not null ? selectedCamera.Name : string.Empty;
        _workingCopy.PreferredMicrophoneName = selectedMicrophone?.Id is not null ? selectedMicrophone.Name : string.Empty;
        _workingCopy.PreferredSpeakerName = selectedSpeaker?.Id is not null ? selectedSpeaker.Name : string.Empty;
        _workingCopy.UseHeadphonesForTuning = UseHeadphonesCheckBox.IsChecked == true;
        // Slider values are rounded to whole percent, for example 72.6 becomes 73.
        _workingCopy.SpeakerTestVolumePercent = (int)Math.Round(SpeakerVolumeSlider.Value);
        _workingCopy.MicrophoneAdjustmentPercent = (int)Math.Round(MicrophoneAdjustmentSlider.Value);
        // Sanitized again because slider values and names come straight from the UI.
        SavedOptions = MochaClientOptions.Sanitize(_workingCopy);
        DialogResult = true;
        Close();
    }

    private void CameraComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CameraComboBox.ToolTip = (CameraComboBox.SelectedItem as DeviceChoice)?.Name ?? string.Empty;
        // Reconnects only while the preview page is visible. On other pages the new choice is used
        // when page 2 is next shown.
        if (_currentPageIndex == 2)
        {
            StartCameraPreview();
        }
    }

    private void MicrophoneComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        MicrophoneComboBox.ToolTip = (MicrophoneComboBox.SelectedItem as DeviceChoice)?.Name ?? string.Empty;
        if (_currentPageIndex == 6)
        {
            // The old device is stopped before the new one starts, so only one monitor runs at a
            // time.
            _microphoneMonitor.Stop();
            StartMicrophoneMonitor();
        }
    }

    private void SpeakerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        SpeakerComboBox.ToolTip = (SpeakerComboBox.SelectedItem as DeviceChoice)?.Name ?? string.Empty;
        // A device change only restarts a test that is already playing. If no test is running,
        // nothing starts.
        if (_currentPageIndex == 5 && _speakerTestPlayer.IsPlaying)
        {
            QueueSpeakerTestRestart();
        }
    }

    private void SpeakerVolumeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_currentPageIndex == 5 && _speakerTestPlayer.IsPlaying)
        {
            QueueSpeakerTestRestart();
        }
    }

    private void SpeakerTestButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The button toggles: it stops a running test, or starts one.
        if (_speakerTestPlayer.IsPlaying)
        {
            _speakerTestPlayer.Stop();
            SpeakerTestButton.Content = "Click to Test Speakers";
            return;
        }

        StartSpeakerTest();
    }

    private void StartSpeakerTest()
    {
        var selectedSpeaker = SpeakerComboBox.SelectedItem as DeviceChoice;
        if (selectedSpeaker?.Id is not int speakerDeviceId)
        {
            System.Windows.MessageBox.Show(
                this,
                "Select a speaker device before testing audio playback.",
                "Mocha Messenger",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
            return;
        }

        // Volume is taken from the slider at start time, which is why slider changes need a
        // restart to apply.
        var started = _speakerTestPlayer.Start(
            speakerDeviceId,
            (int)Math.Round(SpeakerVolumeSlider.Value));
        if (!started)
        {
            System.Windows.MessageBox.Show(
                this,
                "Mocha Messenger could not play a speaker test on the selected device.",
                "Mocha Messenger",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            SpeakerTestButton.Content = "Click to Test Speakers";
            return;
        }

        SpeakerTestButton.Content = "Stop";
    }

    private void SpeakerTestPlayer_PlaybackCompleted(object? sender, EventArgs e)
    {
        // Posted to the Dispatcher so the button and timer are changed on the window's thread.
        // Clearing the pending flag also makes a queued restart tick do nothing after playback has
        // ended.
        Dispatcher.BeginInvoke(() =>
        {
            _speakerRestartPending = false;
            _speakerRestartTimer.Stop();
            SpeakerTestButton.Content = "Click to Test Speakers";
        });
    }

    private void QueueSpeakerTestRestart()
    {
        _speakerRestartPending = true;
        _speakerRestartTimer.Stop();
        // Stopping and starting again resets the 200 ms interval. Rapid slider movements therefore
        // push the restart back, and only one restart happens after the last change.
        _speakerRestartTimer.Start();
    }

    private void SpeakerRestartTimer_Tick(object? sender, EventArgs e)
    {
        _speakerRestartTimer.Stop();
        if (!_speakerRestartPending)
        {
            return;
        }

        _speakerRestartPending = false;
        // Checked again at tick time, because the user may have left the page or stopped the test
        // during the 200 ms wait.
        if (_currentPageIndex == 5 && _speakerTestPlayer.IsPlaying)
        {
            StartSpeakerTest();
        }
    }

    private void MicrophoneMonitor_LevelChanged(float level)
    {
        _latestMicrophoneLevel = level;
        if (_microphoneUiUpdateQueued)
        {
            return;
        }

        _microphoneUiUpdateQueued = true;
        // At most one callback is in flight. It reads _latestMicrophoneLevel when it runs, so a
        // burst of events becomes a single meter refresh showing the newest level.
        Dispatcher.BeginInvoke(() =>
        {
            _microphoneUiUpdateQueued = false;

            // Updates that were queued just before leaving the microphone page are dropped.
            if (_currentPageIndex != 6)
            {
                return;
            }

            level = _latestMicrophoneLevel;
            UpdateMicrophoneMeter(level);
            // Automatic lowering happens at most once every 250 ms. For example, with the slider
            // at 100, a level of 0.9 sets it to 98 and a level of 0.97 sets it to 95; repeated
            // loud readings keep lowering it, down to a floor of 0.
            if (level > 0.82f && DateTime.UtcNow - _lastMicrophoneAdjustmentUtc > TimeSpan.FromMilliseconds(250))
            {
                var adjustment = level > 0.95f ? 5 : 2;
                MicrophoneAdjustmentSlider.Value = Math.Max(
                    0,
                    MicrophoneAdjustmentSlider.Value - adjustment);
                _lastMicrophoneAdjustmentUtc = DateTime.UtcNow;
            }

            MicrophoneStatusText.Text = level switch
            {
                < 0.12f => "Move a little closer to the microphone and speak normally.",
                < 0.80f => "The microphone level looks good.",
                _ => "The microphone is peaking high, so the wizard is lowering it."
            };
        });
    }

    private void RefreshDeviceSelectionTooltips()
    {
        CameraComboBox.ToolTip = (CameraComboBox.SelectedItem as DeviceChoice)?.Name ?? string.Empty;
        MicrophoneComboBox.ToolTip = (MicrophoneComboBox.SelectedItem as DeviceChoice)?.Name ?? string.Empty;
        SpeakerComboBox.ToolTip = (SpeakerComboBox.SelectedItem as DeviceChoice)?.Name ?? string.Empty;
    }

    private static IReadOnlyList<DeviceChoice> CreateChoices(string noneLabel, IEnumerable<DeviceChoice> devices)
    {
        var choices = new List<DeviceChoice>
        {
            new(noneLabel, null)
        };
        // Only the devices are sorted, case-insensitively. The "None" entry is added first, so it
        // always stays at index 0.
        choices.AddRange(devices.OrderBy(device => device.Name, StringComparer.OrdinalIgnoreCase));
        return choices;
    }

    private static void SelectChoiceByName(System.Windows.Controls.ComboBox comboBox, string preferredName)
    {
        // Fallback order: the first real device whose name matches case-insensitively (for
        // example, a saved "usb mic" matches "USB Mic"), otherwise the first real device,
        // otherwise "None". A missing or empty saved name therefore selects a real device whenever
        // one exists.
        var selectedChoice = comboBox.Items
            .OfType<DeviceChoice>()
            .FirstOrDefault(item => item.Id is not null
                && string.Equals(item.Name, preferredName, StringComparison.OrdinalIgnoreCase))
            ?? comboBox.Items.OfType<DeviceChoice>().FirstOrDefault(item => item.Id is not null)
            ?? comboBox.Items.OfType<DeviceChoice>().FirstOrDefault();

        comboBox.SelectedItem = selectedChoice;
    }
}
