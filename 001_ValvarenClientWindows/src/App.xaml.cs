using System.Windows;

namespace Valvaren.Client.Windows;

public partial class App : Application
{
}
