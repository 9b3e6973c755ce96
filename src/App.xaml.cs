using System.Windows;

namespace MiViCo
{
    public partial class App : Application
    {
    }
}
