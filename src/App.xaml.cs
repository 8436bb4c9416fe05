using System.Windows;

namespace JalneTix.Siswa
{
    public partial class App : Application
    {
    }
}
