using System.Windows;

namespace GlassmorphismLogin
{
    public partial class App : Application
    {
    }
}
