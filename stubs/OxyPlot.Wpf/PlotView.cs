// Stand-in for the OxyPlot WPF control (OxyPlot.Wpf is not served here): it holds the model
// the program hands it and draws nothing.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }
    }
}
