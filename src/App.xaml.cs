using System.Windows;

namespace ZalmeVex
{
    public partial class App : Application
    {
    }
}
