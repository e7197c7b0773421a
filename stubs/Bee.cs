// Stand-in for Unity's Bee build system, the host that runs the build graph: it records the actions and aliases
// that the build program sets up and writes them, with the output data, as JSON. It executes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Bee.Core;
using Bee.Core.Stevedore;
using NiceIO;

namespace Bee.Core
{
    public class BuildProgramContext : IDisposable
    {
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly string m_GraphPath;

        public BuildProgramContext(string[] args)
        {
            m_GraphPath = args[0];
            DagName = Path.GetFileName(args[0]).Split('.')[0];
            InputData = new InputData { Root = JsonDocument.Parse(File.ReadAllText(args[1])).RootElement };
            Backend.Current = Backend;
        }

        public string DagName { get; }
        public InputData InputData { get; }
        public OutputData OutputData { get; } = new OutputData();
        public Backend Backend { get; } = new Backend();

        public void Dispose()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_GraphPath)));
            File.WriteAllText(m_GraphPath, JsonSerializer.Serialize(new { Backend.Actions, Backend.Aliases, Backend.ExtensionsScannedByHash }, JsonOptions));
            File.WriteAllText(Path.ChangeExtension(m_GraphPath, ".outputdata.json"), JsonSerializer.Serialize(OutputData, JsonOptions));
        }
    }

    public class InputData
    {
        internal JsonElement Root;
        public T Get<T>() => Root.GetProperty(typeof(T).Name).Deserialize<T>(BuildProgramContext.JsonOptions);
    }

    public class OutputData : Dictionary<string, object>
    {
        public void Add(object value) => this[value.GetType().Name] = value;
    }

    public record Node(string Name, string[] Targets, string[] Inputs, string CommandLine);

    public class Backend
    {
        public static Backend Current { get; internal set; }
        public bool EmitDataForBeeWhy { get; set; }
        public StevedoreSettings StevedoreSettings { get; set; }
        public string ArtifactsPath => "Library/Bee/artifacts";
        public List<Node> Actions { get; } = new List<Node>();
        public Dictionary<string, List<string>> Aliases { get; } = new Dictionary<string, List<string>>();
        public List<string> ExtensionsScannedByHash { get; } = new List<string>();

        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(string extension) => ExtensionsScannedByHash.Add(extension);

        public void AddAliasDependency(string alias, params NPath[] files)
        {
            if (!Aliases.ContainsKey(alias))
                Aliases[alias] = new List<string>();
            Aliases[alias].AddRange(Strings(files));
        }

        public void AddWriteTextAction(NPath file, string text) => Actions.Add(new Node("WriteText", Strings(new[] { file }), new string[0], text));

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executable, string[] arguments,
            bool supportResponseFile = false, Dictionary<string, string> environmentVariables = null, NPath[] responseFiles = null, bool allowUnexpectedOutput = false)
            => Actions.Add(new Node(actionName, Strings(targetFiles), Strings(inputs), executable + " " + arguments.SeparateWith(" ")));

        private static string[] Strings(IEnumerable<NPath> paths) => paths.Select(p => p.ToString()).ToArray();
    }

    public static class HostPlatform
    {
        public static string Exe => OperatingSystem.IsWindows() ? ".exe" : "";
    }

    public static class CollectionExtensions
    {
        public static bool Empty<T>(this IEnumerable<T> items) => !items.Any();
        public static void Add<T>(this List<T> list, IEnumerable<T> items) => list.AddRange(items);
        public static string SeparateWith(this IEnumerable<string> items, string separator) => string.Join(separator, items);
    }
}

namespace Bee.Core.Stevedore
{
    public class StevedoreSettings
    {
        public bool EnforceManifest { get; set; }
    }
}

namespace Bee.DotNet
{
    public class Framework
    {
        public static readonly Framework FrameworkNone = new Framework();
    }

    public enum DebugFormat { None, PortablePdb }

    public class DotNetAssembly
    {
        public DotNetAssembly(NPath path, Framework framework, DebugFormat debugFormat = DebugFormat.None, NPath debugSymbolPath = null,
            DotNetAssembly[] assemblyReferences = null, NPath referenceAssemblyPath = null)
        {
            Path = path;
            DebugSymbolPath = debugSymbolPath;
            References = assemblyReferences ?? new DotNetAssembly[0];
            ReferenceAssemblyPath = referenceAssemblyPath;
        }

        public NPath Path { get; }
        public NPath DebugSymbolPath { get; }
        public NPath ReferenceAssemblyPath { get; }
        public DotNetAssembly[] References { get; }
        public NPath[] Paths => new[] { Path, DebugSymbolPath }.Where(p => p != null).ToArray();
    }
}

namespace Bee.Tools
{
    public class CopyTool
    {
        public static CopyTool Instance() => new CopyTool();

        public NPath Setup(NPath target, NPath source)
        {
            Backend.Current.AddAction("CopyFiles", new[] { target }, new[] { source }, "cp", new[] { source.InQuotes(SlashMode.Native), target.InQuotes(SlashMode.Native) });
            return target;
        }
    }
}
