using System.Windows;

namespace RetroFluxer;

public partial class MainWindow : Window, ISeriesWriteHost, IDriveHost
{
}
