/*
 * Finds and runs workflow activities from .NET assemblies through reflection. An assembly
 * qualifies when its name contains "Activities", and a type qualifies when its full name has no
 * "Shared" and it declares Execute or ExecuteAsync; in both checks a match at the very start does
 * not count. GetUiPathActivities scans the user's NuGet folder and returns qualifying type names
 * and paths as JSON. ExecuteUiPathActivity runs one named type with JSON inputs, and
 * ExecuteUiPathScript runs a XAML workflow file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using System.Activities;
using System.Activities.XamlIntegration;
using System.Reflection;

using System.Windows;

using Newtonsoft.Json;

namespace RPAUtils
{
    [ComVisible(true)]
    [ProgId("RPAUtils.UiPath")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("A977A33F-EE66-425D-AA32-2C9972B37EBC")]
    public class UiPathImport
    {
        private static bool                               CheckType(System.Reflection.TypeInfo type)
        {
            // IndexOf gives -1 when absent and 0 at the start, so "X.Shared.Y" is rejected while
            // "SharedFoo" is kept.
            if (type.FullName.IndexOf("Shared") > 0)
                return false;

            // DeclaredMethods holds only methods declared on this type, so an Execute that is only
            // inherited does not qualify it.
            foreach (MethodInfo mi in type.DeclaredMethods)
                if (mi.Name == "Execute" || mi.Name == "ExecuteAsync")
                      return true;

            return false;
        }

        // Of an assembly whose types do not all load, for want of a dependency, the ones that do.
        private static IEnumerable<Type> LoadableTypes(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private bool            CheckAssembly(Assembly asm)
        {
            // For example, "UiPath.Excel.Activities" has index 13 and qualifies, but
            // "Activities.Core" has index 0 and does not.
            if (asm.GetName().Name.IndexOf("Activities") > 0)
                return true;

            return false;
        }

        public string ExecuteUiPathActivity(string assemblypath, string typefullname, string parameters)
        {

            Assembly asm =
            Assembly.LoadFrom(assemblypath);

            if (CheckAssembly(asm))
            {
                foreach(Type t in LoadableTypes(asm))
                    if (t.FullName == typefullname && CheckType((TypeInfo)t))
                    {
                        // Each parameter reaches the InArgument<T> of its name as that T.
                        var inputs = new Dictionary<string, object>();
                        foreach (var p in Newtonsoft.Json.Linq.JObject.Parse(parameters).Properties())
                            inputs[p.Name] = p.Value.ToObject(t.GetProperty(p.Name).PropertyType.GetGenericArguments()[0]);
                        // Only the first entry in the outputs dictionary is returned, converted to
                        // a string.
                        var output = WorkflowInvoker.Invoke((Activity)Activator.CreateInstance(t), inputs).ElementAt(0);
                        return output.Value.ToString();
                    }

            }
            else
                return "";
            // Reached when no loadable type has that full name or it fails CheckType.
            return "";
        }

        public void ExecuteUiPathScript(string scriptpath)
        {
       
            WorkflowInvoker.Invoke(ActivityXamlServices.Load(scriptpath));
        }

        public string GetUiPathActivities()
        {
           // Searches every subfolder of the per-user NuGet packages directory for dll files.
           string[]     files = Directory.GetFiles(Environment.ExpandEnvironmentVariables("%USERPROFILE%\\.nuget\\Packages"), "*.dll", SearchOption.AllDirectories);

            List<AsmInfo>   result = new List<AsmInfo>();

            // With no dll files the result is an empty string, not an empty JSON array.
            if (files.Length == 0)
                return "";
            foreach(string asmfile in files)
            {
                Assembly asm;
                // Native and unloadable dlls are passed over.
                try { asm = Assembly.LoadFrom(asmfile); }
                catch (BadImageFormatException) { continue; }
                catch (FileLoadException) { continue; }
                if (CheckAssembly(asm))
                    foreach(Type t in LoadableTypes(asm))
                        if (CheckType((TypeInfo)t))
                        {
                            AsmInfo item = new AsmInfo();
                            item.Name = t.Name;
                            item.Path = asmfile;
                            result.Add(item);
                        }
                }
            return JsonConvert.SerializeObject(result, Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Serialized as one JSON object per qualifying type, where Name is the short type name and
        /// Path is the dll file it came from.
        /// </summary>
        public class AsmInfo
        {
            public string Name { get; set; }
            public string Path { get; set; }
        }


    }
}
