/*
 * Adds one graph action per call that runs the moved-from extractor under the .NET runner. The
 * action writes a single .mvfrm file covering an assembly and its direct references. The two tool
 * paths given to the constructor serve every action the object adds.
 */
using System.Linq;
using Bee.Core;
using Bee.DotNet;
using NiceIO;

namespace ScriptCompilationBuildProgram
{
    public class MovedFromExtractor
    {
        private readonly NPath m_ExtractorPath;
        private readonly NPath m_NetCoreRunPath;

        public MovedFromExtractor(string extractorPath, string netCoreRunPath)
        {
            m_ExtractorPath = extractorPath;
            m_NetCoreRunPath = netCoreRunPath;
        }

        // One file with the moved types of the assembly and of the assemblies it references, for the script updater
        public NPath SetupCombinedMovedTypesFileFor(DotNetAssembly assembly)
        {
            // Named from the file name only: P.dll gives <ArtifactsPath>/mvfrm/P.dll.mvfrm.
            var movedTypesFile = new NPath($"{Backend.Current.ArtifactsPath}/mvfrm/{assembly.Path.FileName}.mvfrm");
            // The assembly comes first, followed by its references in order; the tests rely on
            // Inputs[0] being the assembly itself.
            var inputs = assembly.References.Select(r => r.Path).Prepend(assembly.Path).ToArray();
            // The output file precedes the input paths in the extractor's arguments.
            var args = new[] { m_ExtractorPath.InQuotes(SlashMode.Native), movedTypesFile.InQuotes(SlashMode.Forward) }.Concat(inputs.InQuotes(SlashMode.Forward));

            Backend.Current.AddAction("MovedFromExtractorCombine", new[] { movedTypesFile }, inputs, m_NetCoreRunPath.InQuotes(SlashMode.Native), args.ToArray());
            return movedTypesFile;
        }
    }
}
