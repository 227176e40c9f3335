/*
 * Helpers deriving the app's temp and local data paths and an assembly's name, versions, product
 * title and deployment time, each recomputed on every call.
 */
namespace Obrotro.LTSRAssistant.Common
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    internal static class StaticMethods
    {
        public const string Description = "Checks the components of a site or a machine against an LTSR baseline.";

        public static string AppTempDirectory
        {
            // Only builds the path; the folder itself is not created here.
            get { return Path.Combine(Path.GetTempPath(), "LTSRAssistant"); }
        }

        public static string AppDataDirectory
        {
            // SpecialFolderOption.Create makes the local application data folder if it is missing,
            // but the appended LTSRAssistant folder is not created.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LTSRAssistant"); }
        }

        public static string GetAssemblyName(Assembly assembly)
        {
            return assembly.GetName().Name;
        }

        public static string GetAssemblyVersion(Assembly assembly)
        {
            return assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Reads the file version of "&lt;assembly name&gt;&lt;extension&gt;" beside the assembly; the
        /// extension is matched ignoring case, since file names are case-sensitive on some systems.
        /// </summary>
        public static string GetAssemblyFileVersion(Assembly assembly, string extension)
        {
            string fileName = GetAssemblyName(assembly) + extension;
            // For assembly "Foo" and extension ".dll", a file named "foo.DLL" beside it also
            // matches; no match gives an empty string.
            string file = Directory.EnumerateFiles(Path.GetDirectoryName(assembly.Location))
                .FirstOrDefault(f => string.Equals(Path.GetFileName(f), fileName, StringComparison.OrdinalIgnoreCase));
            return file == null ? string.Empty : FileVersionInfo.GetVersionInfo(file).FileVersion;
        }

        public static string GetProductTitle(Assembly assembly)
        {
            AssemblyProductAttribute product = assembly.GetCustomAttribute<AssemblyProductAttribute>();
            // Without an AssemblyProduct attribute the title falls back to the assembly's simple
            // name.
            return product == null ? GetAssemblyName(assembly) : product.Product;
        }

        public static DateTime GetDeploymentDate(Assembly assembly)
        {
            // The last write time of the assembly file, in UTC, serves as the deployment date.
            return File.GetLastWriteTimeUtc(assembly.Location);
        }
    }
}
