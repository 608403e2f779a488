/*
 * Checks that Security reads a target's login and password from the tab-separated store named by
 * RPAUTILS_CREDENTIALS, and gives empty strings for a target missing from it.
 */
using System;
using System.IO;
using Xunit;

namespace RPAUtils.Tests
{
    public class SecurityTests
    {
        [Fact]
        public void StoredCredentialIsReadAndAnUnknownTargetGivesEmpty()
        {
            string store = Path.Combine(Fixtures.NewFolder(), "credentials");
            // Each line holds a target, a login and a password.
            File.WriteAllText(store, "1C:erp\trobot\ts3cret\nmail\tbox\tother\n");
            Environment.SetEnvironmentVariable("RPAUTILS_CREDENTIALS", store);
            var security = new Security();

            Assert.Equal("robot", security.GetLogin("1C:erp"));
            Assert.Equal("s3cret", security.GetPassword("1C:erp"));
            Assert.Equal("", security.GetLogin("missing"));
            Assert.Equal("", security.GetPassword("missing"));
        }
    }
}
