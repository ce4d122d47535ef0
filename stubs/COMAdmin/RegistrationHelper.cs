// Stands in for the Windows COM+ catalog's registration of assemblies (RegistrationHelper), which
// is not here and which Mono leaves unimplemented. It records applications and components in the
// catalog file of COMAdmin.Catalog.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using COMAdmin;

namespace System.EnterpriseServices
{
    [Flags]
    public enum InstallationFlags
    {
        FindOrCreateTargetApplication = 1,
        ReconfigureExistingApplication = 2,
        ReportWarningsToConsole = 4
    }

    public class RegistrationHelper
    {
        /// <summary>
        /// Registers the assembly's serviced components in the application named by application,
        /// else by the assembly's ApplicationName, else by its name; application is set to the
        /// name used.
        /// </summary>
        public void InstallAssembly(string assembly, ref string application, ref string tlb, InstallationFlags installFlags)
        {
            Assembly asm = Find(assembly);
            string asmname = asm.GetName().Name;
            if (string.IsNullOrEmpty(application))
                application = (string)Declared(asm, "ApplicationNameAttribute") ?? asmname;

            XDocument doc = Catalog.Load();
            XElement app = Catalog.Application(doc, application);
            bool declare = (installFlags & InstallationFlags.ReconfigureExistingApplication) != 0;
            if (app == null)
            {
                if ((installFlags & InstallationFlags.FindOrCreateTargetApplication) == 0)
                    throw new Exception("The COM+ application '" + application + "' does not exist.");
                doc.Root.Add(app = new XElement("application", new XAttribute("name", application)));
                declare = true;
            }
            if (declare)
            {
                app.Elements("value").Remove();
                object activation = Declared(asm, "ApplicationActivationAttribute");
                if (activation != null) Catalog.SetValue(app, "Activation", activation);
            }

            var components = asm.GetExportedTypes().Where(IsServicedComponent).ToList();
            if (!components.Any() && (installFlags & InstallationFlags.ReportWarningsToConsole) != 0)
                Console.WriteLine("Warning: the assembly '" + asmname + "' holds no serviced components.");
            foreach (Type t in components)
            {
                app.Elements("component").Where(e => (string)e.Attribute("name") == t.FullName).Remove();
                app.Add(new XElement("component", new XAttribute("name", t.FullName), new XAttribute("assembly", asmname)));
            }
            Catalog.Save(doc);
        }

        /// <summary>
        /// Removes the assembly's components, and each application left with none.
        /// </summary>
        public void UninstallAssembly(string assembly, string application)
        {
            string asmname = Find(assembly).GetName().Name;
            XDocument doc = Catalog.Load();
            var components = doc.Root.Elements("application")
                .Where(a => string.IsNullOrEmpty(application) || (string)a.Attribute("name") == application)
                .Elements("component").Where(e => (string)e.Attribute("assembly") == asmname).ToList();
            if (!components.Any())
                throw new Exception("The assembly '" + asmname + "' is not installed in COM+.");
            foreach (XElement c in components)
            {
                XElement app = c.Parent;
                c.Remove();
                if (!app.Elements("component").Any()) app.Remove();
            }
            Catalog.Save(doc);
        }

        /// <summary>
        /// A file of that name, or with .dll, in the current directory; else the assembly of that
        /// name.
        /// </summary>
        static Assembly Find(string assembly)
        {
            foreach (string file in new string[] { assembly, assembly + ".dll" })
                if (File.Exists(file)) return Assembly.LoadFrom(Path.GetFullPath(file));
            return Assembly.Load(assembly);
        }

        static bool IsServicedComponent(Type t)
        {
            for (Type b = t.BaseType; b != null; b = b.BaseType)
                if (b.FullName == "System.EnterpriseServices.ServicedComponent") return true;
            return false;
        }

        /// <summary>
        /// The argument of the assembly attribute of that type name, as text for an enum.
        /// </summary>
        static object Declared(Assembly asm, string attribute)
        {
            CustomAttributeData data = asm.GetCustomAttributesData().FirstOrDefault(d => d.AttributeType.Name == attribute);
            if (data == null || data.ConstructorArguments.Count == 0) return null;
            CustomAttributeTypedArgument arg = data.ConstructorArguments[0];
            if (arg.ArgumentType.IsEnum) return Enum.ToObject(arg.ArgumentType, arg.Value).ToString();
            return arg.Value;
        }
    }
}
