using System.Windows;

namespace AccCleaner
{
    public partial class App : Application
    {
    }
}
