// Plays the Vantage host's part: finds every exported IAddinInstallation in the folder it runs from through MEF
// and runs Install or Uninstall on each.
using Evritra.Vantage.Addin;
using System;
using System.ComponentModel.Composition.Hosting;

namespace Evritra.Vantage.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument the command is null, which fails both checks below and prints the
            // usage.
            string command = args.Length > 0 ? args[0] : null;
            if (command != "install" && command != "uninstall")
            {
                Console.Error.WriteLine("usage: VantageHostExample.exe install [previousVersion] | uninstall");
                return 1;
            }

            var container = new CompositionContainer(new DirectoryCatalog(AppDomain.CurrentDomain.BaseDirectory));
            // An exception from one add-in leaves Main, so the add-ins after it are not run.
            foreach (IAddinInstallation addin in container.GetExportedValues<IAddinInstallation>())
            {
                if (command == "install")
                    addin.Install(args.Length > 1 ? args[1] : null);
                else
                    addin.Uninstall();
                Console.WriteLine(addin.GetType().Name + ": " + command + " done");
            }
            return 0;
        }
    }
}
