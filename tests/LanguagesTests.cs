/*
 * Checks that Languages.execute runs a WorkClass's Execute in C# or JavaScript and returns the
 * result as a string.
 */
using Xunit;

namespace RPAUtils.Tests
{
    public class LanguagesTests
    {
        /// <summary>
        /// Sums 1 through 10, which gives 55.
        /// </summary>
        const string CSharp = "public class WorkClass { public object Execute() { int sum = 0; for (int i = 1; i <= 10; i++) sum += i; return sum; } }";

        [Fact]
        public void CSharpIsTheDefaultAndTheFallback()
        {
            var languages = new Languages();

            Assert.Equal("55", languages.execute(CSharp, "C#"));
            Assert.Equal("55", languages.execute(CSharp));
            // An unknown language name falls back to C#.
            Assert.Equal("55", languages.execute(CSharp, "Fortran"));
        }

        [Fact]
        public void JavaScriptWorkClassIsRun()
        {
            string script = "class WorkClass { Execute() { return [1, 2, 3].map(n => n * n).join(\"+\"); } }";

            Assert.Equal("1+4+9", new Languages().execute(script, "JavaScript"));
        }
    }
}
