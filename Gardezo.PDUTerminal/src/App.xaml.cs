using System.Windows;

namespace Gardezo.PDUTerminal
{
    public partial class App : Application
    {
    }
}
