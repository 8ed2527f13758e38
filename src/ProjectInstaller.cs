/*
 * Registers the NCIndex Windows service to run as NetworkService and start automatically.
 */
using System.Configuration.Install;

namespace NCIndex
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

    }
}
