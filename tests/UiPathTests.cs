/*
 * Tests UiPathImport against activity assemblies that Fixtures.Compile builds at run time from the
 * Activities source. One test runs a named activity type with JSON arguments and reads its result
 * as a string. Another runs a XAML workflow whose activity writes a file. A third points
 * USERPROFILE at a fixture folder and checks which activity types GetUiPathActivities lists, and
 * from which file each comes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RPAUtils.Tests
{
    public class UiPathTests
    {
        /// <summary>
        /// AddNumbers and JoinTexts return a sum and a joined text, while WriteDone returns nothing
        /// and leaves a file behind for the XAML test to read.
        /// </summary>
        const string Activities = @"using System.Activities; using System.IO;
            namespace Fixture {
                public class AddNumbers : CodeActivity<int> {
                    public InArgument<int> FirstNumber { get; set; }
                    public InArgument<int> SecondNumber { get; set; }
                    protected override int Execute(CodeActivityContext context) { return FirstNumber.Get(context) + SecondNumber.Get(context); }
                }
                public class JoinTexts : CodeActivity<string> {
                    public InArgument<string> Left { get; set; }
                    public InArgument<double> Right { get; set; }
                    protected override string Execute(CodeActivityContext context) { return Left.Get(context) + ""/"" + Right.Get(context); }
                }
                public class WriteDone : CodeActivity {
                    public string Path { get; set; }
                    protected override void Execute(CodeActivityContext context) { File.WriteAllText(Path, ""done""); }
                }
            }";

        static string ActivityAssembly(string dir, string name) =>
            Fixtures.Compile(dir, name, Activities, Path.GetFullPath("System.Activities.dll"));

        [Fact]
        public void ExecuteUiPathActivityRunsTheNamedTypeWithTheParameters()
        {
            string dir = Fixtures.NewFolder();
            var uipath = new UiPathImport();

            string activities = ActivityAssembly(dir, "Fixture.Activities");
            Assert.Equal("5", uipath.ExecuteUiPathActivity(activities, "Fixture.AddNumbers", "{\"FirstNumber\": 2, \"SecondNumber\": 3}"));
            // Right is a double, so 2.5 arrives from the JSON as a number and is joined as a/2.5.
            Assert.Equal("a/2.5", uipath.ExecuteUiPathActivity(activities, "Fixture.JoinTexts", "{\"Left\": \"a\", \"Right\": 2.5}"));
            // The same types compiled into an assembly named FixtureTasks, without the .Activities
            // suffix, must give an empty string.
            Assert.Equal("", uipath.ExecuteUiPathActivity(ActivityAssembly(dir, "FixtureTasks"), "Fixture.AddNumbers", "{\"FirstNumber\": 2, \"SecondNumber\": 3}"));
        }

        [Fact]
        public void ExecuteUiPathScriptRunsTheXamlWorkflow()
        {
            string dir = Fixtures.NewFolder();
            // Loading Script.Activities first lets the clr-namespace reference in flow.xaml find
            // the WriteDone type.
            Assembly.LoadFrom(ActivityAssembly(dir, "Script.Activities"));
            string done = Path.Combine(dir, "done.txt");
            File.WriteAllText(Path.Combine(dir, "flow.xaml"), "<WriteDone xmlns=\"clr-namespace:Fixture;assembly=Script.Activities\" Path=\"" + done + "\" />");

            new UiPathImport().ExecuteUiPathScript(Path.Combine(dir, "flow.xaml"));

            Assert.Equal("done", File.ReadAllText(done));
        }

        [Fact]
        public void GetUiPathActivitiesListsTheActivityTypesUnderTheNuGetFolder()
        {
            // Here the Windows path %USERPROFILE%\.nuget\Packages is one folder name beside USERPROFILE.
            string profile = Path.Combine(Fixtures.NewFolder(), "user");
            // The /fixture part is a real subfolder, so the assemblies sit one level below the
            // packages folder.
            string packages = Directory.CreateDirectory(profile + "\\.nuget\\Packages/fixture").FullName;
            string activities = ActivityAssembly(packages, "Listed.Activities");
            // Beside them: a native dll, and activities of which one needs an assembly that is not there.
            File.WriteAllBytes(Path.Combine(packages, "native.dll"), new byte[64]);
            string partial = Fixtures.Compile(packages, "Partial.Activities", "namespace Partial { public class Lost : Missing.Shape { public void Execute() {} } public class Kept { public void Execute() {} } }",
                Fixtures.Compile(Fixtures.NewFolder(), "Missing", "namespace Missing { public class Shape {} }"));
            // USERPROFILE is set only after every fixture file exists, just before the listing is
            // taken.
            Environment.SetEnvironmentVariable("USERPROFILE", profile);

            var listed = JArray.Parse(new UiPathImport().GetUiPathActivities());

            // Lost is left out because the assembly of its base type is absent, and native.dll
            // adds no entry, while Kept still appears from that same assembly.
            Assert.Equal(new[] { "AddNumbers", "JoinTexts", "Kept", "WriteDone" }, listed.Select(a => (string)a["Name"]).OrderBy(n => n));
            // Each listed type's Path is the file of the assembly it came from.
            Assert.All(listed, a => Assert.Equal((string)a["Name"] == "Kept" ? partial : activities, (string)a["Path"]));
        }
    }
}
