// Stand-in for the service exe that the installer package ships: it runs until it is ended,
// and its installer names the service {exe file name without extension}-{projectname parameter}.
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace SampleService
{
    static class Program
    {
        static void Main()
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }

    [RunInstaller(true)]
    public class SampleServiceInstaller : Installer
    {
        private readonly ServiceInstaller _serviceInstaller = new ServiceInstaller();

        public SampleServiceInstaller()
        {
            Installers.Add(_serviceInstaller);
        }

        public override void Install(IDictionary stateSaver)
        {
            NameService();
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            NameService();
            base.Uninstall(savedState);
        }

        private void NameService()
        {
            _serviceInstaller.ServiceName = Path.GetFileNameWithoutExtension(Context.Parameters["assemblypath"]) + "-" + Context.Parameters["projectname"];
        }
    }
}
