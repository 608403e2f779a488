/*
 * Tests BrowserClickClass against two local HTML pages written to a fresh temp folder, opened in
 * chromium through the driver in CHROMEDRIVER_DIR. Each test opens its own browser with Open, and
 * all but the first close it in a finally block. The first test calls closebrowser as its last
 * step because closing is what it checks. The "Screen" collection keeps these tests from running
 * in parallel with the other screen tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RPAUtils.Tests
{
    /// <summary>Drives Debian's chromium through the folder that stubs/prepare makes (CHROMEDRIVER_DIR).</summary>
    [Collection("Screen")]
    public class BrowserClickTests
    {
        static BrowserClickClass Open(out string folder)
        {
            folder = Fixtures.NewFolder();
            // The single input can be found by id, name, class, CSS and XPath, and its title is
            // the value those lookups compare. The button's onclick writes a greeting into #out
            // and changes data-state from new to done. The hidden div is there so that
            // elementdisplayed can return 0.
            File.WriteAllText(Path.Combine(folder, "first.html"), "<html><body><h1>First</h1>" +
                "<input id='name' name='username' class='field' title='Your name'>" +
                "<button id='go' onclick=\"var o = document.getElementById('out'); o.textContent = 'Hello, ' + " +
                "document.getElementById('name').value; o.setAttribute('data-state', 'done')\">Go</button>" +
                "<div id='out' data-state='new'></div><a href='second.html'>Next page</a>" +
                "<div id='hidden' style='display:none'>secret</div></body></html>");
            File.WriteAllText(Path.Combine(folder, "second.html"), "<html><body><h1>Second</h1></body></html>");
            var browser = new BrowserClickClass();
            browser.setURL(new Uri(Path.Combine(folder, "first.html")).AbsoluteUri, "", 0, Environment.GetEnvironmentVariable("CHROMEDRIVER_DIR"));
            return browser;
        }

        [Fact]
        public void SetUrlOpensNavigatepageMovesAndClosebrowserEndsTheDriver()
        {
            var browser = Open(out string folder);
            // The test takes the highest chromedriver process id, read right after opening, as the
            // driver this browser started.
            int driverId = Process.GetProcessesByName("chromedriver").Max(p => p.Id);

            Assert.Equal("First", browser.gettext("h1"));
            browser.navigatepage(new Uri(Path.Combine(folder, "second.html")).AbsoluteUri);
            Assert.Equal("Second", browser.gettext("h1"));
            browser.closebrowser();
            // closebrowser must end that driver process, not only close the window.
            Assert.DoesNotContain(Process.GetProcessesByName("chromedriver"), p => p.Id == driverId);
        }

        [Fact]
        public void SettextAndClickChangeThePageThatGettextAndGetattributeRead()
        {
            var browser = Open(out _);
            try
            {
                // Without a lookup type, the strings here ("#name", "h1", "#out") are CSS
                // selectors.
                browser.settext("#name", "Robot");
                browser.clickelementbyid("go");

                Assert.Equal("Hello, Robot", browser.gettext("out", "id"));
                Assert.Equal("done", browser.getattribute("#out", "css", "data-state"));
                // The input has no text content, so gettext is expected to give the typed value.
                Assert.Equal("Robot", browser.gettext("name", "id"));
            }
            finally { browser.closebrowser(); }
        }

        [Fact]
        public void EachLookupTypeFindsItsElement()
        {
            var browser = Open(out _);
            try
            {
                // Every pair names the same input. The ("name", "unknown") pair requires an
                // unrecognised type to still resolve "name" to that input.
                foreach (var (id, type) in new[] { ("name", "id"), ("username", "name"), ("field", "cssclass"), ("input.field", "css"),
                    ("#name", "cssselector"), ("//input[@name='username']", "xpath"), ("name", "unknown") })
                    Assert.Equal("Your name", browser.getattribute(id, type, "title"));
                // The browser returns href as an absolute file URL, so only its last path segment
                // is compared.
                Assert.Equal("second.html", browser.getattribute("Next page", "linktext", "href").Split('/').Last());
            }
            finally { browser.closebrowser(); }
        }

        [Fact]
        public void ElementfoundAndElementdisplayedAnswerOneOrZero()
        {
            var browser = Open(out _);
            try
            {
                Assert.Equal(1, browser.elementfound("#out"));
                Assert.Equal(0, browser.elementfound("#missing"));
                Assert.Equal(1, browser.elementdisplayed("go", "id"));
                Assert.Equal(0, browser.elementdisplayed("hidden", "id"));
            }
            finally { browser.closebrowser(); }
        }
    }
}
