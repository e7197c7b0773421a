/*
 * Holds the build's configuration (the package list and the paths to the .NET runner and the IL
 * post-processor runner) and maps "Packages/<Name>/..." paths onto the folders those packages
 * resolve to. Packages.Initialize must run first, because Resolve and PackageInfoForPath read the
 * static list it stores.
 */
using System.Linq;
using BeeBuildProgramCommon.Data;
using NiceIO;

namespace BeeBuildProgramCommon.Data
{
    public class ConfigurationData
    {
        public PackageInfo[] Packages;
        public string NetCoreRunPath;
        public string ILPostProcessorRunnerPath;
    }

    public class PackageInfo
    {
        public string Name;
        public string ResolvedPath;
        public bool Immutable;
    }
}

namespace BeeBuildProgramCommon
{
    public static class Packages
    {
        private static PackageInfo[] s_Packages;

        public static void Initialize(PackageInfo[] packages) => s_Packages = packages;

        // "Packages/<Name>/rest" lies in the folder the package is installed in
        public static NPath Resolve(string path)
        {
            var package = PackageInfoForPath(path);
            return package == null ? path : new NPath(package.ResolvedPath).Combine(path.Substring($"Packages/{package.Name}/".Length));
        }

        /// <summary>
        /// The trailing slash keeps com.p from matching Packages/com.pp/...; when several names
        /// match, the first in the array wins.
        /// </summary>
        public static PackageInfo PackageInfoForPath(string path) => s_Packages.FirstOrDefault(p => path.StartsWith($"Packages/{p.Name}/"));
    }
}
