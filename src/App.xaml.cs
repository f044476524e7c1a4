using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Alumni
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each window the platform creates gets a fresh AppShell as its root page.
        /// </summary>
        protected override Window CreateWindow(IActivationState activationState)
        {
            return new Window(new AppShell());
        }
    }
}
