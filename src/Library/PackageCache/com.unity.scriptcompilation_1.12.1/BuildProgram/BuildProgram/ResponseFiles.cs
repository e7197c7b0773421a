/*
 * Turns the text of a custom response file into two arrays returned as a tuple: compiler options
 * kept verbatim, and reference paths.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NiceIO;

namespace ScriptCompilationBuildProgram
{
    public static class ResponseFiles
    {
        // Splits a custom response file into the compiler options it passes on and the assemblies it references
        public static (string[], NPath[]) Parse(string text, string[] bclDirectories)
        {
            var options = new List<string>();
            var references = new List<NPath>();
            // A token is a run of non-space characters and double-quoted sections, so -r:"My
            // Lib.dll" stays one token, with its quotes kept.
            foreach (Match option in Regex.Matches(text, @"(""[^""]*""|\S)+"))
            {
                // Only the -r:, /r:, -reference: and /reference: forms count. Any other switch,
                // including a capitalised one, passes through as an option.
                var reference = Regex.Match(option.Value, "^[-/](r|reference):(.+)$");
                if (!reference.Success)
                {
                    options.Add(option.Value);
                    continue;
                }

                // Names split on commas and semicolons lose their surrounding quotes. Each one
                // becomes the first existing file under a BCL directory, or stays as written.
                // Example from the tests: with bcl/System.Data.dll present, -r:System.Data.dll
                // gives bcl/System.Data.dll. A null directory list keeps every name as written.
                foreach (var name in reference.Groups[2].Value.Split(',', ';').Select(n => n.Trim('"')))
                    references.Add(bclDirectories?.Select(d => new NPath(d).Combine(name)).FirstOrDefault(p => p.FileExists()) ?? name);
            }

            return (options.ToArray(), references.ToArray());
        }
    }
}
