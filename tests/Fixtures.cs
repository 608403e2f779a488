using System;
using System.CodeDom.Compiler;
using System.IO;
using Microsoft.CSharp;

namespace RPAUtils.Tests
{
    /// <summary>Builds what the 1C script's side would hand in: model and activity assemblies, folders.</summary>
    static class Fixtures
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rpautils-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Compiles source into dir/assemblyName.dll and returns its path.</summary>
        public static string Compile(string dir, string assemblyName, string source, params string[] references)
        {
            var parameters = new CompilerParameters(references) { OutputAssembly = Path.Combine(dir, assemblyName + ".dll") };
            parameters.ReferencedAssemblies.Add("System.dll");
            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            if (results.Errors.HasErrors)
                throw new InvalidOperationException(string.Join("\n", results.Errors));
            return parameters.OutputAssembly;
        }
    }
}
