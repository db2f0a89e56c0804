using System.Windows;

namespace VelvoLin
{
    public partial class App : Application
    {
    }
}
