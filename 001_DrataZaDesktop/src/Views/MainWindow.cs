namespace DrataZa.Desktop.Views;

public sealed partial class MainWindow
{
    public MainWindow()
    {
        BuildLayout();
    }
}
