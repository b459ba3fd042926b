using System.Windows;

namespace SensorTester
{
    public partial class App : Application
    {
    }
}
