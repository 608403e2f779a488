/*
 * Compiles source text in memory with a CodeDOM provider picked by language name, then runs it
 * through reflection: it loads the type WorkClass from the compiled assembly, creates it with its
 * parameterless constructor, calls its Execute method with no arguments and returns the result as
 * a string.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.CodeDom.Compiler;

using CredentialManagement;

namespace RPAUtils
{
    [ComVisible(true)]
    [ProgId("RPAUtils.Languages")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("80CECCF1-475A-41B0-AF9B-0BD2E97E2971")]
    public class Languages
    {
        private CodeDomProvider GetCurrentProvider(string language)
        {
            CodeDomProvider provider;
              // A null or unknown name falls to default, so only "JavaScript" gets the JScript
              // provider and everything else compiles as C#.
              switch (language)
            {
                    case "C#":
                       provider = CodeDomProvider.CreateProvider("CSharp");
                       break;
                    case "JavaScript":
                       provider = CodeDomProvider.CreateProvider("JScript");
                       break;
                    default:
                       provider = CodeDomProvider.CreateProvider("CSharp");
                        break;
            }
            return provider;
        }


        public string execute(string code, string language = "C#")
        {
            using (CodeDomProvider provider = GetCurrentProvider(language))
            {
                CompilerParameters cp = new CompilerParameters();
                // The compiled assembly is loaded into this process, where the reflection below
                // reaches it.
                cp.GenerateInMemory = true;

                CompilerResults cr = provider.CompileAssemblyFromSource(cp, code);
                             
                // GetType takes a full name, so WorkClass must sit in the global namespace.
                Type workclass = cr.CompiledAssembly.GetType("WorkClass"); // Obtain WorkClass type from loaded assembly
                object instance = Activator.CreateInstance(workclass); // Create instance of WorkClass
                // GetMethod finds only public methods, and the empty argument array means Execute
                // must take no parameters.
                return workclass.GetMethod("Execute").Invoke(instance, new object[] { }).ToString(); // Invoke Execute method on WorkClass instance
            }

        }
    }
}
