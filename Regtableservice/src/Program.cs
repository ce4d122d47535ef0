/*
 * Registers the "dorvotor" assembly as a COM+ application and creates its event log source, or
 * uninstalls it, or only reconfigures the existing application. Main picks the action and flags
 * from the first letter of each argument, ignoring case. Uninstall wins over configure, and
 * install runs when neither is given. Install creates the log source, registers the assembly
 * through RegistrationHelper, then calls ConfigureService, which finds the application in the COM+
 * catalog and updates its settings. A failed step makes the exit code 1, unless the e flag forces
 * 0.
 */
using System;
using System.Linq;
using System.EnterpriseServices;
using COMAdmin;
using System.Diagnostics;

namespace Regtableservice
{
    class Program
    {
        static int Main(string[] args)
        {
            Console.WriteLine("Registation of table service to COM+ applications/components...");

            // With no arguments the tool prints usage, always waits for a key, and returns 0
            // without doing anything else.
            if (!args.Any())
            {
                Console.WriteLine("USAGE:  Regtableservice {action} [ flag [flag] ...]");
                Console.WriteLine("action:");
                Console.WriteLine("   i   - install (default)");
                Console.WriteLine("   u   - uninstall");
                Console.WriteLine("   c   - configure");
                Console.WriteLine("flags:");
                Console.WriteLine("   p   - pause");
                Console.WriteLine("   e   - ignore errors");

                DoPause();
                return 0;
            }

            // Only the first letter of each argument counts, so "u", "Uninstall" and "up" all
            // select uninstall. Any argument not starting with U or C, such as "i", leads to
            // install. For example, "u e" uninstalls and returns 0 even if that fails.
            bool is_uninstall = args.Select(c => c.ToUpper()).Any(g => g.StartsWith("U"));
            bool is_config = args.Select(c => c.ToUpper()).Any(g => g.StartsWith("C"));
            bool is_pause = args.Select(c => c.ToUpper()).Any(g => g.StartsWith("P"));
            bool is_ignore_errors = args.Select(c => c.ToUpper()).Any(g => g.StartsWith("E"));

            var helper = new RegistrationHelper();
            int exit_code = 0;

            // Uninstall is tested before configure, so "u c" uninstalls and never configures.
            if (is_uninstall)
            {
                Console.WriteLine("Uninstalling...");
                try
                {
                    // Only the COM+ registration is removed; the "TableLookup" log and its source
                    // stay in place.
                    helper.UninstallAssembly("dorvotor", null);

                    Console.WriteLine("Application log 'TableLookup' left alone...");

                    Console.WriteLine("Done.");
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.Message);
                    exit_code = 1;
                }

                if (is_pause) DoPause();
                return is_ignore_errors ? 0 : exit_code;
            }

            if (is_config)
            {
                try
                {
                    ConfigureService();
                }
                catch (Exception ee)
                {
                    exit_code = 1;
                    Console.WriteLine(ee.Message);
                }

                if (is_pause) DoPause();
                return is_ignore_errors ? 0 : exit_code;
            }

            Console.WriteLine("Installing...");
            try
            {
                string currentPath = Process.GetCurrentProcess().MainModule.FileName;
                string binDir = System.IO.Path.GetDirectoryName(currentPath);
                // The working directory is moved to the executable's folder, so the relative name
                // given to InstallAssembly is looked up there rather than where the tool was
                // launched.
                if (Environment.CurrentDirectory != binDir)
                {
                    Console.WriteLine("Changing current directory to " + binDir + "...");
                    Environment.CurrentDirectory = binDir;
                }

                Console.WriteLine("installing log...");
                // A log-source failure, for example because the source already exists, sets exit
                // code 1 but does not stop the COM+ install that follows.
                try
                {
                    EventLog.CreateEventSource("dorvotor", "TableLookup");
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.Message);
                    exit_code = 1;
                }

                Console.WriteLine("installing COM+ service...");

                // Null names pass no target application name or type library path, so
                // FindOrCreateTargetApplication falls back to what the assembly declares.
                string application = null, tlb = null;
                helper.InstallAssembly("dorvotor", ref application, ref tlb,
                                            InstallationFlags.FindOrCreateTargetApplication |
                                            InstallationFlags.ReconfigureExistingApplication |
                                            InstallationFlags.ReportWarningsToConsole);

                // Configuration runs only if InstallAssembly did not throw, and any exception it
                // raises is caught below as a failed install.
                ConfigureService();

                Console.WriteLine("Done.");
            }
            catch (Exception ee)
            {
                Console.WriteLine(ee.Message);
                exit_code = 1;
            }

            if (is_pause) DoPause();
            return is_ignore_errors ? 0 : exit_code;
        }

        static void DoPause()
        {
            Console.WriteLine("Press any key to continue...");
            Console.ReadKey();         
        }

        /// <summary>
        /// Throws when the catalog collection or the application is missing, so every caller turns
        /// a missing application into exit code 1.
        /// </summary>
        static void ConfigureService()
        {
            Console.WriteLine("Configuring CTTableLookupService...");
            var catalog = new COMAdminCatalogClass();
            var apps = catalog.GetCollection("Applications") as COMAdminCatalogCollection;
            if (apps == null)
                throw new Exception("Unable to locate COM+ Catalog.");
            // The collection holds no items until Populate loads them from the catalog.
            apps.Populate();
            bool exists = false;
            foreach (var item in apps)
            {
                var app = item as COMAdminCatalogObject;
                if (app == null)
                    continue;

                // The COM+ application is matched by its exact case-sensitive name, which differs
                // from the "dorvotor" name used for the assembly and the log source.
                if (!Object.Equals(app.Name, "CTTableLookupService"))
                    continue;

                // These values are held in the collection until SaveChanges writes them back.
                app.set_Value("RunForever", true);
                app.set_Value("Identity", @"NT Authority\NetworkService");
                exists = true;
                break;
            }

            // Changes are saved only when the named application was found; otherwise nothing is
            // written.
            if (exists)
                apps.SaveChanges();
            else
                throw new Exception("Unable to locate CTTableLookupService");
        }
    }
}
