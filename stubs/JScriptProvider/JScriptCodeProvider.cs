// Stand-in JScript CodeDom provider (Mono has none): the script must define a JavaScript class WorkClass
// with a method Execute(); the compiled assembly's WorkClass.Execute hands the script to Jint and returns
// what new WorkClass().Execute() gives. Register() adds it to CodeDom's languages as "JScript".
using System;
using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.CSharp;

namespace JScriptProvider
{
    public class JScriptCodeProvider : CodeDomProvider
    {
        public override string FileExtension => "js";

        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            string script = string.Join("\n", sources).Replace("\"", "\"\"");
            options.ReferencedAssemblies.Add("System.dll");
            options.ReferencedAssemblies.Add(typeof(JScriptCodeProvider).Assembly.Location);
            return new CSharpCodeProvider().CompileAssemblyFromSource(options,
                "public class WorkClass { public object Execute() { return JScriptProvider.JScriptCodeProvider.Run(@\"" + script + "\"); } }");
        }

        /// <summary>Mono 6.8's CodeDomProvider reads no system.codedom settings: its own table is filled here.</summary>
        public static void Register()
        {
            var info = (CompilerInfo)Activator.CreateInstance(typeof(CompilerInfo), BindingFlags.Instance | BindingFlags.NonPublic, null,
                new object[] { new CompilerParameters(), typeof(JScriptCodeProvider).AssemblyQualifiedName, new[] { "JScript", "js" }, new[] { ".js" } }, null);
            typeof(CodeDomProvider).GetMethod("AddCompilerInfo", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { info });
        }

        public static object Run(string script) =>
            new Jint.Engine().Execute(script).Evaluate("new WorkClass().Execute()").ToObject();

        [Obsolete]
        public override ICodeGenerator CreateGenerator() => throw new NotSupportedException();

        [Obsolete]
        public override ICodeCompiler CreateCompiler() => throw new NotSupportedException();
    }
}
