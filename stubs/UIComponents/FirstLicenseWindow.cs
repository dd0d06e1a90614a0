// Stand-in for the product UI library (UIComponents): the window asking for a licence on first use (WPF).
namespace UIComponents;

public class FirstLicenseWindow : System.Windows.Window
{
}
