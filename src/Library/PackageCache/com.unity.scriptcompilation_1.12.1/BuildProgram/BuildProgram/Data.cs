/*
 * Plain data shapes for script compilation: ScriptCompilationData and its AssemblyData entries are
 * read in as input, and ScriptCompilationData_Out with one AssemblyData_Out per assembly is
 * written back. The tests use the class names as the keys in the input and output JSON.
 */
namespace ScriptCompilationBuildProgram.Data
{
    public class ScriptCompilationData
    {
        public AssemblyData[] Assemblies;
        public AssemblyData[] CodegenAssemblies;
        public string BuildTarget;
        public string OutputDirectory;
        public string MovedFromExtractorPath;
        public string DotnetRuntimePath;
        public string DotnetRoslynPath;
        public string Localization;
        public bool Debug;
    }

    public class AssemblyData
    {
        public string Name;
        public string Asmdef;
        public string[] SourceFiles;
        /// <summary>
        /// Holds indices into the same Assemblies array, not names: in the tests, [1,2] on
        /// Assembly-CSharp means B and P. The empty defaults make an entry that omits these keys
        /// give no items rather than null.
        /// </summary>
        public int[] References = {};
        public int DebugIndex;
        public string[] PrebuiltReferences = {};
        public string[] BclDirectories = {};
        public string[] Analyzers = {};
        public string[] Defines = {};
        public string LanguageVersion;
        public bool AllowUnsafeCode;
        public bool UseDeterministicCompilation;
        public string RuleSet;
        public string[] CustomCompilerOptions;
    }

    public class AssemblyData_Out
    {
        public string Path;
        public string ScriptUpdaterRsp;
        public string MovedFromExtractorFile;
    }

    public class ScriptCompilationData_Out
    {
        public AssemblyData_Out[] Assemblies;
    }
}
