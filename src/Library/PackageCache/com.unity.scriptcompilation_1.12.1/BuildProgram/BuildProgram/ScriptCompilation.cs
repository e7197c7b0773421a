/*
 * Turns assembly descriptions into compiler actions in the build graph. Initialize creates the
 * moved-types extractor and sets the flag that SetupScriptCompilation checks first.
 * SetupScriptCompilation sorts the assemblies so that referenced ones come before the ones that
 * use them. For each assembly it then writes a response file of compiler options and adds an
 * action that runs csc.dll through the dotnet host, which produces the dll, the pdb and the
 * reference assembly. Its local functions share the sorted array and the partly filled result
 * array. DeployTo adds copy actions for every path of each assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.DotNet;
using Bee.Tools;
using BeeBuildProgramCommon.Data;
using NiceIO;
using ScriptCompilationBuildProgram.Data;

namespace ScriptCompilationBuildProgram
{
    public static class ScriptCompilation
    {
        /// <summary>
        /// Static state shared by all calls; Initialize must set both fields before any compilation
        /// setup.
        /// </summary>
        private static bool s_Initialized = false;
        private static MovedFromExtractor s_MovedFromExtractor;

        public static void Initialize(ScriptCompilationData scd, ConfigurationData config)
        {
            s_Initialized = true;
            s_MovedFromExtractor = new MovedFromExtractor(scd.MovedFromExtractorPath, config.NetCoreRunPath);
        }

        /// <summary>
        /// For example, a build target "X" gives the DAG name "X_CodeGen".
        /// </summary>
        public static string CodeGenDagNameFor(string buildTarget) => $"{buildTarget}_CodeGen";

        /// <summary>
        /// Each file of each assembly is copied into targetDirectory under its bare file name, so
        /// any folder structure in the source paths is dropped.
        /// </summary>
        public static NPath[] DeployTo(IEnumerable<DotNetAssembly> assemblies, NPath targetDirectory) => assemblies
            .SelectMany(asm => asm.Paths.Select(path => CopyTool.Instance().Setup(targetDirectory.Combine(path.FileName), path)))
            .ToArray();

        // We need to order AssemblyDatas so the referenced ones come before the referencing one
        private static AssemblyData[] OrderByDependencies(AssemblyData[] assemblies)
        {
            // We achieve this by constantly extracting out the assemblies with no unsorted references
            List<AssemblyData> sorted = new List<AssemblyData>();
            // On entry, References hold DebugIndex values of other entries, not array positions.
            List<AssemblyData> unsorted = new List<AssemblyData>(assemblies);
            while (!unsorted.Empty())
            {
                // Each pass takes every remaining assembly whose references are all sorted
                // already. For example, with A referencing nothing, B referencing A and C
                // referencing B, the passes take A, then B, then C.
                var current = unsorted
                    .Where(a => a.References.All(r => sorted.Any(b => b.DebugIndex == r)))
                    .ToArray();
                sorted.AddRange(current);
                foreach (var a in current)
                    unsorted.Remove(a);
                // A pass that finds nothing means the rest form a cycle or refer to a DebugIndex
                // that is not present; either case throws.
                if (current.Length == 0) // Current array is empty, that means there are no more valid candidates
                    throw new ArgumentException("Cyclic dependency in AssemblyDatas");
            }

            // Remap references to point to the sorted array
            foreach (var assembly in sorted)
                assembly.References = assembly.References.Select(r => sorted.FindIndex(b => b.DebugIndex == r)).ToArray();


            // The input objects are mutated: each reference is now an index into the returned
            // array and is lower than the referencing assembly's own index, so with A, B, C
            // sorted, C's reference to B becomes 1.
            return sorted.ToArray();
        }

        public static (DotNetAssembly[], AssemblyData_Out[]) SetupScriptCompilation(AssemblyData[] assemblies, string dagName, ScriptCompilationData scd)
        {
            if (!s_Initialized)
                throw new InvalidOperationException("Initialize has not been invoked yet");

            // The sorted order lets SetupAssemblyCompile look up dotNetAssemblies[r] for an
            // assembly that was set up earlier in the loop.
            var inputAssemblies = OrderByDependencies(assemblies);

            // mainRspFile and DotNetAssemblies need to be bouncers, so we can refer to them from the local functions below.
            NPath mainRspFile = "Assets/csc.rsp";
            // The path is relative to the working directory; null means no project-wide response
            // file.
            if (!mainRspFile.FileExists())
                mainRspFile = null;
            var fallbackRspFile = (NPath)"Assets/mcs.rsp";
            // mcs.rsp always triggers the warning when present, but it is used only if csc.rsp is
            // missing.
            if (fallbackRspFile.FileExists())
            {
                ScriptCompilationBuildProgram.EmitWarning("Using obsolete custom response file 'mcs.rsp'. Please use 'csc.rsp' instead.");
                if (mainRspFile == null)
                    mainRspFile = fallbackRspFile;
            }

            DotNetAssembly[] dotNetAssemblies = new DotNetAssembly[inputAssemblies.Length];

            List<AssemblyData_Out> assemblyData_Outs = new List<AssemblyData_Out>();

            for (int index = 0; index != inputAssemblies.Length; ++index)
            {
                var (dotNetAssembly, scriptUpdaterFilePath) = SetupAssemblyCompile(index);

                dotNetAssemblies[index] = dotNetAssembly;
            
                // The moved-types file joins the same alias as the deployed assemblies, so
                // building that alias also produces it.
                var movedFilePath = s_MovedFromExtractor.SetupCombinedMovedTypesFileFor(dotNetAssembly);
                Backend.Current.AddAliasDependency("ScriptAssemblies", movedFilePath);
                
                // ScriptUpdaterRsp records the per-assembly response file that
                // SetupAssemblyCompile returned.
                assemblyData_Outs.Add(new AssemblyData_Out()
                    {
                        Path = dotNetAssembly.Path.ToString(),
                        ScriptUpdaterRsp = scriptUpdaterFilePath.ToString(),
                        MovedFromExtractorFile = movedFilePath.MakeAbsolute().ToString(),
                    });
            }
            
            return (dotNetAssemblies, assemblyData_Outs.ToArray());

            // Lets us get the response of a single assembly
            (string[] args, NPath[] downstreamResponseFiles) DownstreamRspFiles(AssemblyData assembly)
            {
                List<string> args = new List<string>();
                List<NPath> downstreamResponseFiles = new List<NPath>();

                // A csc.rsp beside the asmdef replaces the project-wide file for that assembly;
                // the two files are not merged.
                var assemblyCsc = assembly.Asmdef != null ? BeeBuildProgramCommon.Packages.Resolve(assembly.Asmdef).Parent.Combine("csc.rsp") : null;
                var assemblyResponse = assemblyCsc?.FileExists() == true ? assemblyCsc : mainRspFile;

                if (assemblyResponse != null)
                {
                    // Parsing splits the file into plain compiler arguments and extra files, which
                    // are later added as prebuilt references.
                    var (respArgs, respDownstreamRspFiles) = ResponseFiles.Parse(assemblyResponse.ReadAllText(), assembly.BclDirectories);
                    args.AddRange(respArgs);
                    downstreamResponseFiles.AddRange(respDownstreamRspFiles);
                }

                return (args.ToArray(), downstreamResponseFiles.ToArray());
            }

            (DotNetAssembly, NPath) SetupAssemblyCompile(int index)
            {
                var assemblyData = inputAssemblies[index];
                var (downstreamResponseArgs, downstreamResponseFiles) = DownstreamRspFiles(assemblyData);

                // For example, with dagName "D" and name "Foo", the output is
                // ArtifactsPath/D/Foo.dll.
                var assemblyPath = (NPath) $"{Backend.Current.ArtifactsPath}/{dagName}/{assemblyData.Name}.dll";

                var resolvedPrebuiltReferences = assemblyData.PrebuiltReferences
                    .Select(BeeBuildProgramCommon.Packages.Resolve)
                    .Concat(downstreamResponseFiles)
                    .ToArray();

                // Sorting keeps the option order stable whatever order the inputs arrive in;
                // sources and analyzers are sorted the same way.
                Array.Sort(resolvedPrebuiltReferences);

                // Project references come first, followed by prebuilt files wrapped as
                // framework-less assemblies.
                var assemblyReferences = assemblyData
                    .References
                    .Select(r => dotNetAssemblies[r])
                    .Concat(resolvedPrebuiltReferences
                        .Select(r => new DotNetAssembly(r, Framework.FrameworkNone)))
                    .ToArray();
                
                {
                    var dotNetAssembly = new DotNetAssembly(
                        assemblyPath,
                        Framework.FrameworkNone,
                        debugFormat: DebugFormat.PortablePdb,
                        debugSymbolPath: assemblyPath.ChangeExtension("pdb"),
                        assemblyReferences: assemblyReferences,
                        referenceAssemblyPath: assemblyPath.ChangeExtension(".ref.dll")
                    );

                    // The package is looked up from the first source file, so SourceFiles must not
                    // be empty.
                    var package = BeeBuildProgramCommon.Packages.PackageInfoForPath(assemblyData.SourceFiles[0]);

                    List<NPath> referenceFiles = new List<NPath>();
                    referenceFiles.Add(resolvedPrebuiltReferences);
                    // Dependencies are compiled against their reference assemblies (.ref.dll), not
                    // their full dlls.
                    referenceFiles.Add(assemblyData.References.Select(r => dotNetAssemblies[r].ReferenceAssemblyPath).OrderBy(a => a));


                    var sourceFiles = assemblyData
                        .SourceFiles
                        .Select(BeeBuildProgramCommon.Packages.Resolve)
                        .ToArray();
                    Array.Sort(sourceFiles);

                    var analyzers = assemblyData
                        .Analyzers
                        .Select(BeeBuildProgramCommon.Packages.Resolve)
                        .ToArray();
                    Array.Sort(analyzers);

                    var allOptions = new List<string>
                    {
                        "-target:library",
                        "-out:" + dotNetAssembly.Path.InQuotes(SlashMode.Forward),
                        "-refout:" + dotNetAssembly.ReferenceAssemblyPath.InQuotes(SlashMode.Forward)
                    };

                    allOptions.Add(assemblyData.Defines.Select(d => "-define:" + d));
                    allOptions.Add(referenceFiles.Select(f => "-r:" + f.InQuotes(SlashMode.Forward)));
                    allOptions.Add(analyzers.Select(a => "-analyzer:" + a.InQuotes(SlashMode.Forward)));
                    allOptions.Add(sourceFiles.InQuotes(SlashMode.Forward));
                    allOptions.Add("-langversion:" + assemblyData.LanguageVersion);
                    // Disabled options add empty strings, which become blank lines in the response
                    // file.
                    allOptions.Add(assemblyData.AllowUnsafeCode ? "/unsafe+" : "");
                    allOptions.Add(assemblyData.UseDeterministicCompilation ? "/deterministic" : "");
                    allOptions.Add(scd.Debug ? "/optimize-" : "/optimize+");
                    allOptions.Add("/debug:portable");
                    allOptions.Add("/nologo");
                    allOptions.Add("/RuntimeMetadataVersion:v4.0.30319");
                    allOptions.Add(string.IsNullOrEmpty(assemblyData.RuleSet) ? "" : $"-ruleset:{assemblyData.RuleSet}");
                    allOptions.Add(assemblyData.CustomCompilerOptions ?? Array.Empty<string>());
                    // Arguments from csc.rsp come after the custom compiler options.
                    allOptions.Add(downstreamResponseArgs);
                    allOptions.Add("/utf8output");
                    allOptions.Add("/preferreduilang:" + (scd.Localization ?? "en-US"));
                    // Assemblies from immutable packages are compiled with all warnings turned
                    // off.
                    allOptions.Add(package is
                        {
                            Immutable: true
                        }
                        ? "-warn:0"
                        : "");

                    var rspFile = assemblyPath.ChangeExtension(".rsp");
                    // Only these flags go on the command line; every other option is passed
                    // through the response file.
                    var rspargs = new string[]
                    {
                        "/nostdlib",
                        "/noconfig",
                        "/shared",
                        $"@{rspFile}".InQuotes()
                    };

                    // The response file is written by its own graph action, and it is listed among
                    // the Csc inputs.
                    Backend.Current.AddWriteTextAction(rspFile, allOptions.SeparateWith(Environment.NewLine));

                    var cscInputs = new List<NPath>();
                    cscInputs.Add(referenceFiles);
                    cscInputs.Add(sourceFiles);
                    cscInputs.Add(analyzers);
                    cscInputs.Add(rspFile);

                    var cscDllPath = (NPath)(scd.DotnetRoslynPath + "/csc.dll");

                    // For example, this produces a command of the form "<runtime>/dotnet" exec
                    // "<roslyn>/csc.dll".
                    var exec = new NPath(scd.DotnetRuntimePath).Combine("dotnet" + HostPlatform.Exe).InQuotes(SlashMode.Native) + " exec " + cscDllPath.InQuotes(SlashMode.Forward);

                    // Declares the dll, pdb and reference assembly as outputs, with
                    // DOTNET_MULTILEVEL_LOOKUP set to 0 in the compiler's environment.
                    Backend.Current.AddAction("Csc",
                        new NPath[] {dotNetAssembly.Path, dotNetAssembly.DebugSymbolPath, dotNetAssembly.ReferenceAssemblyPath},
                        cscInputs.ToArray(),
                        exec,
                        rspargs,
                        false,
                        new Dictionary<string, string>()
                        {
                            {"DOTNET_MULTILEVEL_LOOKUP", "0"}
                        },
                        new NPath[] {rspFile},
                        true);
                    
                    return (dotNetAssembly, rspFile);
                }
            }
        }
    }
}
