using System.Windows;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

/// <summary>
/// The remote video popped out of the conversation window; the owner feeds it every rendered
/// frame and forgets it when it closes.
/// </summary>
internal partial class MochaPictureInPictureWindow : Window
{
    public MochaPictureInPictureWindow()
    {
        InitializeComponent();
    }

    public void UpdateFrame(ImageSource? frame)
    {
        PictureInPictureImage.Source = frame;
    }
}
