using System.Windows;

namespace CoSA
{
    public partial class App : Application
    {
    }
}
