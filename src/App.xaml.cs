using System.Windows;

namespace PowerFCTuner
{
    public partial class App : Application
    {
    }
}
