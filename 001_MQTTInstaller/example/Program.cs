// Short example that does the Windows installer's part: it creates the installer, fills
// Context.Parameters from its own name=value arguments as given, and calls Install or Uninstall.
// Usage: MQTT.Installer.Example.exe install|uninstall Param1=<key> targetdir=<folder>/ path=<folder>
using System;
using System.Collections;
using System.Configuration.Install;

namespace MQTT.Installer.Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            Installer installer = new Installer();
            installer.Context = new InstallContext();
            for (int i = 1; i < args.Length; i++)
            {
                int split = args[i].IndexOf('=');
                installer.Context.Parameters[args[i].Substring(0, split)] = args[i].Substring(split + 1);
            }
            try
            {
                if (args[0] == "uninstall")
                {
                    installer.Uninstall(new Hashtable());
                }
                else
                {
                    installer.Install(new Hashtable());
                }
                Console.WriteLine(args[0] + " done");
                return 0;
            }
            catch (InstallException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
