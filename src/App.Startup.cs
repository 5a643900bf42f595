namespace PathMaster 
{

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
public partial class App 
{
    /// <summary>
    /// The main window is built in code, so the start creates and shows it.
    /// </summary>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
}
