using System.Windows;

namespace WpfMassSpectrumViewer
{
    public partial class App : Application
    {
    }
}
