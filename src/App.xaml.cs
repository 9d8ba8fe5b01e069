using System.Windows;

namespace PribeRo.Installer;

public partial class App : Application
{
}
