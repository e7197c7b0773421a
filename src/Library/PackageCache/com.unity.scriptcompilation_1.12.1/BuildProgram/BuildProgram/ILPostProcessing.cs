/*
 * Adds IL post-processing actions to the build graph and returns the assemblies to deploy in place
 * of the compiled ones. SetupInvocation keeps input order and returns codegen assemblies
 * unchanged. It pairs every other assembly with the AssemblyData whose Name plus ".dll" equals its
 * file name, so that the assembly's defines can be passed on. SetupInvocationFor then adds an
 * action that runs the post-processor runner under the .NET runner. That action writes into a
 * post-processed folder beside the input and lists every codegen assembly as an input.
 */
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.DotNet;
using BeeBuildProgramCommon.Data;
using NiceIO;
using ScriptCompilationBuildProgram.Data;

namespace ScriptCompilationBuildProgram
{
    public static class ILPostProcessing
    {
        /// <summary>
        /// The suffix test is case-sensitive, so B.CodeGen.dll qualifies but b.codegen.dll does
        /// not.
        /// </summary>
        public static bool IsCodeGenAssembly(NPath path) => path.FileName.EndsWith(".CodeGen.dll");

        // Codegen assemblies are deployed as they were, every other assembly as the IL post-processors leave it
        public static DotNetAssembly[] SetupInvocation(ConfigurationData configuration, DotNetAssembly[] codegenAssemblies, DotNetAssembly[] assemblies, AssemblyData[] assemblyDatas) => assemblies
            .Select(a => codegenAssemblies.Contains(a) ? a : SetupInvocationFor(configuration, codegenAssemblies, a, assemblyDatas.First(d => d.Name + ".dll" == a.Path.FileName)))
            .ToArray();

        /// <summary>
        /// The processed assembly is given the input's References array, so later steps that read
        /// References still see the same reference assemblies.
        /// </summary>
        private static DotNetAssembly SetupInvocationFor(ConfigurationData configuration, DotNetAssembly[] codegenAssemblies, DotNetAssembly assembly, AssemblyData assemblyData)
        {
            // Example: artifacts/X/P.dll is processed into artifacts/X/post-processed/P.dll, and
            // its symbols go to P.pdb beside it.
            var outputDirectory = assembly.Path.Parent.Combine("post-processed");
            var processedPath = outputDirectory.Combine(assembly.Path.FileName);
            // The pdb path is always set, so Paths, and with it the action's targets, lists both
            // the dll and the pdb.
            var processed = new DotNetAssembly(processedPath, Framework.FrameworkNone, DebugFormat.PortablePdb, processedPath.ChangeExtension("pdb"), assembly.References);
            var references = assembly.References.Select(r => r.Path).ToArray();
            var codegen = codegenAssemblies.Select(c => c.Path).ToArray();

            var args = new List<string>
            {
                new NPath(configuration.ILPostProcessorRunnerPath).InQuotes(SlashMode.Native),
                "-a:" + assembly.Path.InQuotes(SlashMode.Forward),
                "-o:" + outputDirectory.InQuotes(SlashMode.Forward)
            };
            // These Add calls take a sequence and append every item after the three fixed
            // arguments.
            args.Add(references.Select(r => "-r:" + r.InQuotes(SlashMode.Forward)));
            args.Add(assemblyData.Defines.Select(d => "-d:" + d));
            args.Add(codegen.Select(c => "-p:" + c.InQuotes(SlashMode.Forward)));

            // The inputs are the assembly's own files, its references and every codegen assembly,
            // so a change to any codegen assembly reruns post-processing of all assemblies. The
            // runner dll goes first in the arguments because the executable is the .NET runner.
            Backend.Current.AddAction("ILPostProcess", processed.Paths, assembly.Paths.Concat(references).Concat(codegen).ToArray(),
                new NPath(configuration.NetCoreRunPath).InQuotes(SlashMode.Native), args.ToArray());
            return processed;
        }
    }
}
