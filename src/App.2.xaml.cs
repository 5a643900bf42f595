namespace PathMaster 
{

/// <summary>
/// Логика взаимодействия для App.xaml
/// </summary>
public partial class App 
{

}
}
