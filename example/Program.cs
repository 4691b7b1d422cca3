// Stands in for the Windows installer that runs the custom action: it creates CustomAction, hands it
// the custom action data as its Context's parameters and calls one phase, as the setup does.
// Usage: example <install|uninstall|rollback> key=value ...
using System.Collections;
using System.Configuration.Install;
using DALRITRO.Console.Setup.VSCustomAction;

namespace DALRITRO.Console.Setup.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var action = new CustomAction { Context = new InstallContext() };
            foreach (var arg in args)
            {
                var pair = arg.Split(new[] { '=' }, 2);
                if (pair.Length == 2)
                    action.Context.Parameters[pair[0]] = pair[1];
            }
            try
            {
                switch (args.Length > 0 ? args[0] : null)
                {
                    case "install":
                        action.Install(new Hashtable());
                        break;
                    case "rollback":
                        action.Rollback(new Hashtable());
                        break;
                    case "uninstall":
                        action.Uninstall(null);
                        break;
                }
            }
            catch (InstallException ex)
            {
                System.Console.Error.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }
    }
}
