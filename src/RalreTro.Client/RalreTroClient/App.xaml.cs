using System.Windows;

namespace RalreTro;

public partial class App : Application
{
}
