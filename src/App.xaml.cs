namespace EdgePad;

public partial class App : System.Windows.Application
{
}
