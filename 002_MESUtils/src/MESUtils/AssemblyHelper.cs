/*
 * Lets the runtime find assemblies in subfolders in two ways. UpdatePrivatePath writes a private
 * bin path into the AppDomain through non-public reflection, then loads one named assembly.
 * SetPrivateBinPath2 stores the folder list in sPaths and hooks AssemblyResolve, which looks for
 * <name>.dll in each folder under this assembly's directory. SetPrivateBinPath only sets sPaths,
 * so it has an effect only once the handler is subscribed.
 */
#region Imports

using System;
using System.Reflection;
using System.IO;

#endregion
namespace MESUtils
{
    public class AssemblyHelper
    {
        private static string[] sPaths = null;

        public static void UpdatePrivatePath(params string[] paths)
        {
            if (paths == null) return;
            string s = "";
            for (int i = 0; i < paths.Length; i++)
            {
                // Paths ("lib", "plugins") become "lib;plugins;", with a trailing separator.
                s += paths[i] + ";";
            }

            AppDomain.CurrentDomain.SetData("PRIVATE_BINPATH", s);
            AppDomain.CurrentDomain.SetData("BINPATH_PROBE_ONLY", s);

            // GetMethod returns null if these non-public members are absent, and the Invoke calls
            // below then throw.
            MethodInfo updateContextPropertyMethod = typeof(AppDomainSetup).GetMethod(
                "UpdateContextProperty",
                BindingFlags.NonPublic | BindingFlags.Static);

            MethodInfo getFusionContext = typeof(AppDomain).GetMethod(
                "GetFusionContext",
                BindingFlags.NonPublic | BindingFlags.Instance);

            // SetData only records the value; this passes the path into the loader context
            // returned by GetFusionContext.
            updateContextPropertyMethod.Invoke(
                null,
                new object[]
                {
                    getFusionContext.Invoke(AppDomain.CurrentDomain, null),
                    "PRIVATE_BINPATH", s
                });

            AppDomain.CurrentDomain.Load("QSPRAutomationInterface");
        }

        public static void SetPrivateBinPath(params string[] paths)
        {
            sPaths = paths;
        }

        public static void SetPrivateBinPath2(params string[] paths)
        {
            sPaths = paths;
            // Removing before adding leaves exactly one subscription, however often this is
            // called.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomainOnAssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainOnAssemblyResolve;
        }

        public static Assembly CurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                System.Reflection.AssemblyName aN = new AssemblyName(args.Name);
                string fileName = aN.Name + ".dll";
                // Folders are resolved relative to the executing assembly's directory, not the
                // current working directory.
                string rootDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                return LoadAssembly(rootDir, fileName, sPaths);
            }
            catch
            {
                // Returning null on any failure leaves the load as unresolved instead of throwing
                // from the event.
                return null;
            }
        }

        private static System.Reflection.Assembly LoadAssembly(string rootDir, string fileName, params string[] directories)
        {
            if (directories == null)
                return null;
            foreach (var directory in directories)
            {
                // Folders are tried in array order and the first existing file wins. An absolute
                // directory entry replaces rootDir in Path.Combine.
                string path = Path.Combine(rootDir, directory, fileName);
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}
