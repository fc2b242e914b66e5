using System.Windows;

namespace AwakeningLauncher;

public partial class App : Application
{
}
