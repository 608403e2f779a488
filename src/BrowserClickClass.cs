/*
 * Drives one Chrome session through Selenium for COM callers. setURL launches Chrome and stores
 * the driver in a field that every other method uses, so it must run first. The element methods
 * pass a locator string and a strategy name to findelement. findelement waits up to five seconds
 * for the element before the caller clicks it, types into it or reads it. elementfound and
 * elementdisplayed turn any failure into 0 instead of an exception, and closebrowser quits the
 * session held in the field.
 */
using System;
using System.Runtime.InteropServices;

using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;

namespace RPAUtils
{
    /// <summary>
    /// The ProgId and AutoDispatch interface let late-bound COM clients create this class by name
    /// and call its public methods through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [ProgId("RPAUtils.BrowserClick")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("7497408A-B485-4E6A-8D0B-786FCB35F9DA")]
    public class BrowserClickClass
    {
        /// <summary>
        /// Set by setURL and null until then, so calling any other method first ends in a
        /// NullReferenceException.
        /// </summary>
        IWebDriver driver;

        /// <summary>
        /// adduserdata 1 loads a Chrome profile, either the given userdata folder or the user's
        /// default one. Any other value leaves the profile to chromedriver. userdata must not be
        /// null, because its Length is read.
        /// </summary>
        public void setURL(string URL, string userdata="", int adduserdata = 1, string driverdir = "")
        {
            var options = new ChromeOptions();
            options.AddArguments("--start-maximized");
            if (adduserdata == 1)
            {
                // An empty userdata selects the current Windows user's default Chrome profile.
                // Chrome will not let a new browser use a profile that is already open, so every
                // running chrome process is killed first.
                if(userdata.Length < 1)
                {
                    // Default userdata directory
                    options.AddArguments(@"user-data-dir=C:\Users\" + Environment.UserName + "\\AppData\\Local\\Google\\Chrome\\User Data");

                    // close all chrome instances before starting selenium
                    System.Diagnostics.Process[] chromeProcesses = System.Diagnostics.Process.GetProcessesByName("chrome");

                    foreach (var chromeProcess in chromeProcesses)
                    {
                        // A child process may already have ended, or be ending, with its parent.
                        try { chromeProcess.Kill(); }
                        catch (InvalidOperationException) { }
                        catch (System.ComponentModel.Win32Exception) { }
                    }
                    // Gives the killed processes time to exit and release the profile before the
                    // new browser starts with it.
                    System.Threading.Thread.Sleep(3000);
                } else
                {
                    // User data directory
                    options.AddArguments("user-data-dir=" + userdata);
                }
            }
            ChromeDriverService driverservice;
            // With no driverdir, Selenium's default lookup locates chromedriver; otherwise
            // chromedriver is taken from the given folder.
            if (driverdir.Length == 0)
            {
                driverservice = ChromeDriverService.CreateDefaultService();
            } else
            {
                driverservice = ChromeDriverService.CreateDefaultService(driverdir);
            }
            // Keeps chromedriver's console window from appearing.
            driverservice.HideCommandPromptWindow = true;
            driver = new ChromeDriver(driverservice, options);
            driver.Navigate().GoToUrl(URL);
        }

        /// <summary>
        /// Defaults to the "id" strategy, unlike the other element methods, which default to "css".
        /// </summary>
        public void clickelementbyid(string id, string type="id")
        {
            IWebElement query = findelement(id, type);
            query.Click();
        }

        public void settext(string id, string text, string type = "css")
        {
            IWebElement query = findelement(id, type);
            // SendKeys types after whatever the field already holds; nothing is cleared first.
            query.SendKeys(text);
        }

        public string gettext(string id, string type = "css")
        {
            IWebElement query = findelement(id, type);
            string toret;
            toret = query.Text;
            // Each source is tried only while the result is still null or empty, and the first
            // non-empty one wins. For example, an input box has no rendered Text, so its typed
            // "abc" comes back from the value attribute.
            if (string.IsNullOrEmpty(toret))
            {
                toret = query.GetAttribute("value");
            }
            if (string.IsNullOrEmpty(toret))
            {
                toret = query.GetAttribute("textContent");
            }
            if (string.IsNullOrEmpty(toret))
            {
                toret = query.GetAttribute("title");
            }
            if (string.IsNullOrEmpty(toret))
            {
                toret = query.GetAttribute("innerHTML");
            }
            if (string.IsNullOrEmpty(toret))
            {
                toret = query.GetAttribute("innerText");
            }
            
            // If every source is empty, the last lookup is returned, which may be null or an empty
            // string.
            return toret;
        }

        public string getattribute(string id, string type = "css", string attname="value")
        {
            IWebElement query = findelement(id, type);
            // GetAttribute returns null when the element has no such attribute.
            return query.GetAttribute(attname);
        }

        public int elementfound(string id, string type = "css")
        {
            try
            {
                // Any exception becomes 0. This includes a timeout after five seconds and an unset
                // driver.
                findelement(id, type, 5);
                return 1;
            }
            catch (Exception)
            {
                return 0;   
            }
        }

        public int elementdisplayed(string id, string type = "css")
        {
            try
            {
                // Returns 1 only when the element is found and rendered visible; a hidden element
                // or a failed lookup returns 0.
                if(findelement(id, type, 5).Displayed) { return 1; }
                { return 0; }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private IWebElement findelement(string id, string type = "css", int waitseconds = 5)
        {
            IWebElement query;
            // The switch is case-sensitive. "css" and "cssselector" both use CSS selectors, and
            // "cssclass" matches a single class name. Any other string falls back to id, so type
            // "ID" is also looked up by id.
            switch (type)
            {
                case "id":
                    if (waitseconds > 0)
                    {
                        // WebDriverWait keeps retrying while FindElement throws NotFoundException.
                        // If the element is still missing after waitseconds, it throws
                        // WebDriverTimeoutException.
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.Id(id)));
                    }
                    else
                    {
                        // A single lookup that throws NoSuchElementException at once if the
                        // element is absent.
                        query = driver.FindElement(By.Id(id));
                    }
                    break;
                case "name":
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.Name(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.Name(id));
                    }
                    break;
                case "linktext":
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.LinkText(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.LinkText(id));
                    }
                    break;
                case "cssselector":
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.CssSelector(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.CssSelector(id));
                    }
                    break;
                case "cssclass":
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.ClassName(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.ClassName(id));
                    }
                    break;
                case "css":
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.CssSelector(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.CssSelector(id));
                    }
                    break;
                case "xpath":
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.XPath(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.XPath(id));
                    }
                    break;
                default:
                    if (waitseconds > 0)
                    {
                        WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(waitseconds));
                        query = wait.Until<IWebElement>(drv => drv.FindElement(By.Id(id)));
                    }
                    else
                    {
                        query = driver.FindElement(By.Id(id));
                    }
                    break;
            }

            return query;
        }

        public void navigatepage(string URL)
        {
            driver.Navigate().GoToUrl(URL);
        }

        public void closebrowser()
        {
            // Quit closes the browser windows and ends chromedriver. The field still references
            // the ended session, so setURL must run again before any further calls.
            driver.Quit();
        }
    }
}
