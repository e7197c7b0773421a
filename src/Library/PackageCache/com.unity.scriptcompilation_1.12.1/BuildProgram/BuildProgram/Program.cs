/*
 * Builds the dependency graph that compiles script assemblies. It reads configuration and
 * compilation data from the build context and initializes ScriptCompilation and package path
 * resolution. It then sets up compile actions for the main assemblies and, when a separate list is
 * given, for codegen assemblies. If any codegen assemblies exist, IL post-processing runs on the
 * results before they are copied to the output directory under the "ScriptAssemblies" alias.
 * Per-assembly output records from both sets are written back to the context. Initialize must run
 * before SetupScriptCompilation, which throws otherwise.
 */
using System;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.Core.Stevedore;
using Bee.DotNet;
using Bee.Tools;
using BeeBuildProgramCommon.Data;
using NiceIO;
using ScriptCompilationBuildProgram.Data;

namespace ScriptCompilationBuildProgram
{
    public class ScriptCompilationBuildProgram
    {
        internal static void Main(string[] args)
        {
            using (var ctx = new BuildProgramContext(args))
            {
                ctx.Backend.EmitDataForBeeWhy = false;
                ctx.Backend.StevedoreSettings = new StevedoreSettings
                {
                    EnforceManifest = true,
                };
                ctx.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp(".pdb");

                var configuration = ctx.InputData.Get<ConfigurationData>();
                var data = ctx.InputData.Get<ScriptCompilationData>();

                ScriptCompilation.Initialize(data, configuration);
                BeeBuildProgramCommon.Packages.Initialize(configuration.Packages);

                var (dotNetAssemblies, assemblyData_Outs) = ScriptCompilation.SetupScriptCompilation(data.Assemblies, ctx.DagName, data);

                DotNetAssembly[] codegenAssemblies;
                // Starts empty so the final Concat still works when no separate codegen list is
                // supplied.
                var codegenAssemblyData_Outs = Array.Empty<AssemblyData_Out>();
                if (data.CodegenAssemblies != null)
                {
                    (codegenAssemblies, codegenAssemblyData_Outs) = ScriptCompilation.SetupScriptCompilation(data.CodegenAssemblies, ScriptCompilation.CodeGenDagNameFor(data.BuildTarget), data);
                }
                else
                {
                    // Without a separate list, codegen assemblies are picked out of the main set
                    // by path, and their records are already in assemblyData_Outs.
                    codegenAssemblies = dotNetAssemblies.Where(a => ILPostProcessing.IsCodeGenAssembly(a.Path)).ToArray();
                }

                // With no codegen assemblies, the compiled main assemblies are deployed directly,
                // with no post-processing step.
                var resultForDeploy = codegenAssemblies.Any()
                    ? ILPostProcessing.SetupInvocation(configuration, codegenAssemblies, dotNetAssemblies, data.Assemblies)
                    : dotNetAssemblies;

                var deployed = ScriptCompilation.DeployTo(resultForDeploy, data.OutputDirectory);

                Backend.Current.AddAliasDependency("ScriptAssemblies", deployed);

                ctx.OutputData.Add(new ScriptCompilationData_Out
                {
                    Assemblies = assemblyData_Outs.Concat(codegenAssemblyData_Outs).ToArray()
                });
            }
        }

        public static void EmitWarning(string msg) => Console.WriteLine("warning: " + msg);
    }
}
