/*
 * Runs Regtableservice.exe as a separate mono process against a catalog and event log kept in a
 * fresh temporary folder, then checks its exit codes, its printed text and the catalog.xml it
 * leaves behind. Each test gets its own folder, which Dispose removes, so an install in one test
 * is never seen by another.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CT.Tests
{
    /// <summary>
    /// Runs Regtableservice.exe under mono, as it is run, with a catalog and an event log of the
    /// test's own.
    /// </summary>
    public class RegtableserviceTests : IDisposable
    {
        /// <summary>
        /// The GUID makes the folder unique per test instance, and xUnit builds a new instance for
        /// each test.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ct-tests-reg-" + Guid.NewGuid());

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        int Run(out string output, params string[] args)
        {
            return Programs.Run("Regtableservice.exe", folder, string.Empty, out output, args);
        }

        XElement Application()
        {
            // SingleOrDefault gives null once the application has been removed, and throws if the
            // catalog holds it twice.
            return XDocument.Load(Path.Combine(folder, "catalog.xml")).Root.Elements("application")
                .SingleOrDefault(e => e.Attribute("name").Value == "CTTableLookupService");
        }

        [Fact]
        public void NoArgumentPrintsTheUsage()
        {
            string output;
            Assert.Equal(0, Run(out output));
            Assert.Contains("USAGE:  Regtableservice {action} [ flag [flag] ...]", output);
        }

        [Fact]
        public void InstallRegistersAndConfiguresAndUninstallRemoves()
        {
            string output;
            Assert.Equal(0, Run(out output, "i"));
            XElement app = Application();
            Assert.Equal("dorvotor.TableLookupService", app.Element("component").Attribute("name").Value);
            Assert.Equal(new[] { "Activation=Server", "RunForever=True", @"Identity=NT Authority\NetworkService" },
                app.Elements("value").Select(v => v.Attribute("name").Value + "=" + v.Value));
            Assert.True(Directory.Exists(Path.Combine(folder, "eventlog", "TableLookup", "dorvotor")));

            // A second install fails with exit code 1 on the existing event source but still runs
            // to the end, and the count below shows no value was added twice.
            Assert.Equal(1, Run(out output, "i"));
            Assert.Contains("Source 'dorvotor' already exists", output);
            Assert.Contains("Done.", output);
            Assert.Equal(3, Application().Elements("value").Count());

            Assert.Equal(0, Run(out output, "u"));
            Assert.Null(Application());
            Assert.Equal(1, Run(out output, "uninstall"));
            Assert.Contains("The assembly 'dorvotor' is not installed in COM+.", output);
        }

        [Fact]
        public void ConfigureNeedsTheApplication()
        {
            string output;
            Assert.Equal(1, Run(out output, "c"));
            Assert.Contains("Unable to locate CTTableLookupService", output);
            // With the e flag, configure exits 0 and writes no catalog at all.
            Assert.Equal(0, Run(out output, "c", "e"));
            Assert.False(File.Exists(Path.Combine(folder, "catalog.xml")));
        }
    }
}
