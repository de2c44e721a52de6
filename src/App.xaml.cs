using System.Windows;

namespace Viewer_D2
{
    public partial class App : Application
    {
    }
}
