/*
 * End-to-end tests that run the build program's Main on a JSON input written into a fresh temp
 * directory. They then read back the graph JSON and the output data JSON that BuildProgramContext
 * writes on disposal. Graph filters the recorded actions by name and fetches a response file's
 * text from the WriteText action that targets it. Each test starts from the three-assembly Input
 * and alters it by string replacement: to add a reference, to rename an assembly into a codegen
 * one, or to add codegen assemblies. Run changes the process-wide current directory, so every test
 * calling it shares that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Bee.Core;
using ScriptCompilationBuildProgram.Data;
using Xunit;
using Program = ScriptCompilationBuildProgram.ScriptCompilationBuildProgram;

public class ScriptCompilationBuildProgramTests
{
    /// <summary>
    /// Assembly-CSharp references indices 1 and 2 (B and P). B has an asmdef under Assets/B, and
    /// P's source lies in the immutable package com.p.
    /// </summary>
    const string Input = """
        {"ConfigurationData":{"Packages":[{"Name":"com.p","ResolvedPath":"Library/PackageCache/com.p@1.0.0","Immutable":true}],"NetCoreRunPath":"netcorerun","ILPostProcessorRunnerPath":"ilpp.dll"},
        "ScriptCompilationData":{"Assemblies":[
        {"Name":"Assembly-CSharp","SourceFiles":["Assets/A.cs"],"References":[1,2],"DebugIndex":0},
        {"Name":"B","Asmdef":"Assets/B/B.asmdef","SourceFiles":["Assets/B/B.cs"],"DebugIndex":1},
        {"Name":"P","SourceFiles":["Packages/com.p/P.cs"],"DebugIndex":2}],
        "BuildTarget":"Linux","OutputDirectory":"Library/ScriptAssemblies","MovedFromExtractorPath":"mvfrm.dll","DotnetRuntimePath":"dotnet","DotnetRoslynPath":"roslyn"}}
        """;
    /// <summary>
    /// The expected artifacts folder is the artifacts path plus the DAG name. BuildProgramContext
    /// takes that name as the graph file name up to its first dot, here 1900b0aE.
    /// </summary>
    const string Artifacts = "Library/Bee/artifacts/1900b0aE/";

    record Graph(Node[] Actions, Dictionary<string, string[]> Aliases)
    {
        public IEnumerable<Node> Named(string name) => Actions.Where(a => a.Name == name);
        /// <summary>
        /// Single throws unless exactly one WriteText action targets
        /// &lt;Artifacts&gt;&lt;assembly&gt;.rsp. That action stores the file's text in
        /// CommandLine.
        /// </summary>
        public string Rsp(string assembly) => Named("WriteText").Single(a => a.Targets[0] == Artifacts + assembly + ".rsp").CommandLine;
    }

    static (Graph, AssemblyData_Out[]) Run(string input, params (string, string)[] files)
    {
        // Every call gets a new, empty temp directory, so relative paths in the input and the
        // graph resolve there and runs do not see each other's files.
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        foreach (var (path, text) in files.Append(("inputdata.json", input)))
        {
            // Appending "/.." resolves to the file's parent, so nested folders such as Assets/B or
            // bcl exist before the write.
            Directory.CreateDirectory(Path.GetFullPath(path + "/.."));
            File.WriteAllText(path, text);
        }
        Program.Main(new[] { "Library/Bee/1900b0aE.dag.json", "inputdata.json" });
        // ChangeExtension replaces only the last extension, so the output data sits at
        // 1900b0aE.dag.outputdata.json beside the graph.
        var output = JsonSerializer.Deserialize<Dictionary<string, ScriptCompilationData_Out>>(File.ReadAllText("Library/Bee/1900b0aE.dag.outputdata.json"), BuildProgramContext.JsonOptions);
        return (JsonSerializer.Deserialize<Graph>(File.ReadAllText("Library/Bee/1900b0aE.dag.json")), output["ScriptCompilationData_Out"].Assemblies);
    }

    [Fact]
    public void CompilesEachAssemblyAfterTheAssembliesItReferences()
    {
        var (graph, output) = Run(Input);
        var compiled = graph.Named("Csc").Select(a => a.Targets[0]).ToArray();
        // Both referenced assemblies must be compiled before Assembly-CSharp, and the output
        // assemblies must list the same paths in the same order.
        Assert.Equal(new[] { "B", "P", "Assembly-CSharp" }.Select(n => Artifacts + n + ".dll"), compiled);
        // A dependent compiles against each dependency's .ref.dll, not against its full dll.
        Assert.Contains($"-r:\"{Artifacts}B.ref.dll\"", graph.Rsp("Assembly-CSharp"));
        Assert.Contains($"-r:\"{Artifacts}P.ref.dll\"", graph.Rsp("Assembly-CSharp"));
        Assert.Equal(compiled, output.Select(a => a.Path));
    }

    [Fact]
    public void DeploysEachDllAndPdbToTheOutputDirectory()
    {
        var (graph, _) = Run(Input);
        foreach (var file in new[] { "B.dll", "B.pdb", "P.dll", "P.pdb", "Assembly-CSharp.dll", "Assembly-CSharp.pdb" })
        {
            // Every dll and pdb needs a copy action from the artifacts folder to the output
            // directory and must be listed under the ScriptAssemblies alias.
            Assert.Contains(graph.Named("CopyFiles"), a => a.Inputs[0] == Artifacts + file && a.Targets[0] == "Library/ScriptAssemblies/" + file);
            Assert.Contains("Library/ScriptAssemblies/" + file, graph.Aliases["ScriptAssemblies"]);
        }
    }

    [Fact]
    public void ResolvesPackagePathsAndSilencesImmutablePackages()
    {
        var (graph, _) = Run(Input);
        // P's source path must come out resolved through the package list, and only P, whose
        // package is immutable, gets -warn:0.
        Assert.Contains("\"Library/PackageCache/com.p@1.0.0/P.cs\"", graph.Rsp("P"));
        Assert.Contains("-warn:0", graph.Rsp("P"));
        Assert.DoesNotContain("-warn:0", graph.Rsp("B"));
        Assert.DoesNotContain("-warn:0", graph.Rsp("Assembly-CSharp"));
    }

    [Fact]
    public void CyclicReferencesFail() =>
        Assert.Throws<ArgumentException>(() => Run(Input.Replace("\"DebugIndex\":1", "\"References\":[0],\"DebugIndex\":1")));

    [Fact]
    public void AppliesCustomResponseFiles()
    {
        // Only Assembly-CSharp gets a BCL directory, so its -r:System.Data.dll resolves to
        // bcl/System.Data.dll. B, which has an asmdef, must use the csc.rsp beside it and not the
        // one in Assets.
        var (graph, _) = Run(Input.Replace("\"DebugIndex\":0", "\"BclDirectories\":[\"bcl\"],\"DebugIndex\":0"),
            ("Assets/csc.rsp", "-define:CUSTOM\n-r:System.Data.dll"), ("bcl/System.Data.dll", ""), ("Assets/B/csc.rsp", "-define:OWN"));
        Assert.Contains("-define:CUSTOM", graph.Rsp("Assembly-CSharp"));
        Assert.Contains("-r:\"bcl/System.Data.dll\"", graph.Rsp("Assembly-CSharp"));
        Assert.Contains("-define:OWN", graph.Rsp("B"));
        Assert.DoesNotContain("-define:CUSTOM", graph.Rsp("B"));

        var console = new StringWriter();
        // Console output is captured so that the warning about mcs.rsp can be checked; that file's
        // defines must still reach P, a package assembly.
        Console.SetOut(console);
        (graph, _) = Run(Input, ("Assets/mcs.rsp", "-define:OBSOLETE"));
        Assert.Contains("Using obsolete custom response file 'mcs.rsp'", console.ToString());
        Assert.Contains("-define:OBSOLETE", graph.Rsp("P"));
    }

    [Fact]
    public void PostProcessesWithCodeGenAssembliesAndExtractsMovedTypes()
    {
        // Renaming B to B.CodeGen makes it a codegen assembly by file name. It is then deployed
        // unprocessed, while P and Assembly-CSharp are post-processed with it as an input.
        var (graph, output) = Run(Input.Replace("\"Name\":\"B\"", "\"Name\":\"B.CodeGen\""));
        Assert.Equal(new[] { "P", "Assembly-CSharp" }.Select(n => Artifacts + "post-processed/" + n + ".dll"), graph.Named("ILPostProcess").Select(a => a.Targets[0]));
        Assert.All(graph.Named("ILPostProcess"), a => Assert.Contains(Artifacts + "B.CodeGen.dll", a.Inputs));
        Assert.Contains(graph.Named("CopyFiles"), a => a.Inputs[0] == Artifacts + "post-processed/P.dll" && a.Targets[0] == "Library/ScriptAssemblies/P.dll");
        Assert.Contains(graph.Named("CopyFiles"), a => a.Inputs[0] == Artifacts + "B.CodeGen.dll");
        // GetFullPath is applied because the output gives the moved-types file as an absolute
        // path, while the graph target is relative.
        Assert.All(output, o => Assert.Contains(graph.Named("MovedFromExtractorCombine"), a => Path.GetFullPath(a.Targets[0]) == o.MovedFromExtractorFile && a.Inputs[0] == o.Path));

        (graph, output) = Run(Input.Replace("\"BuildTarget\"", "\"CodegenAssemblies\":[{\"Name\":\"G.CodeGen\",\"SourceFiles\":[\"Assets/G.cs\"]}],\"BuildTarget\""));
        // Assemblies under CodegenAssemblies must compile into a <BuildTarget>_CodeGen folder and
        // feed post-processing of all three ordinary assemblies.
        Assert.Contains(graph.Named("Csc"), a => a.Targets[0] == "Library/Bee/artifacts/Linux_CodeGen/G.CodeGen.dll");
        Assert.Equal(3, graph.Named("ILPostProcess").Count(a => a.Inputs.Contains("Library/Bee/artifacts/Linux_CodeGen/G.CodeGen.dll")));
        // The output then lists four assemblies: the three ordinary ones plus G.CodeGen.
        Assert.Equal(4, output.Length);
    }
}
