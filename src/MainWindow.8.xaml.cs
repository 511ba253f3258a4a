namespace PowerFCTuner;

public partial class MainWindow
{
}
