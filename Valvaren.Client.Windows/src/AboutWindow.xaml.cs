/*
 * Shows the about dialog with the build version and channel, a passport side image and, when one
 * can be loaded, the application icon in place of the layered fallback icon. Clicking OK closes it
 * with a true dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Valvaren.Client.Windows;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Version " + MochaBuildInfo.DisplayVersionWithChannel;
        AboutPassportSideImage.Source = MochaClientAssetCatalog.TryGetPassportSilhouetteImage();
        ImageSource? imageSource = MochaClientAssetCatalog.TryGetApplicationIconImage();
        // When no icon image comes back, the client icon and the three fallback layers are left as
        // the XAML sets them.
        if (imageSource is not null)
        {
            AboutClientIconImage.Source = imageSource;
            AboutClientIconImage.Visibility = Visibility.Visible;
            AboutFallbackIconBack.Visibility = Visibility.Collapsed;
            AboutFallbackIconFront.Visibility = Visibility.Collapsed;
            AboutFallbackIconBase.Visibility = Visibility.Collapsed;
        }

    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

}
