/*
 * Tests local child accounts, through the onboarding wizard's page messages or by direct calls,
 * with the account file emptied before each test so only the running account exists at the start.
 * The wizard test waits on the page's Text for each JSON reply before posting the next message,
 * which keeps create, check and close in order.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using Xunit;

namespace MilaTra.Tests
{
    /// <summary>
    /// Local Windows accounts: the onboarding wizard, account creation and listing, and the device id.
    /// </summary>
    public class AccountTests
    {
        public AccountTests()
        {
            // xUnit builds a new instance for each fact, so this reset runs before every test.
            Machine.Reset();
        }

        [Fact]
        public void Wizard_CreatesAStandardChildAccount_ChecksThePassword_AndCloses()
        {
            using (var window = new Window<OnboardingForm>(() => new OnboardingForm(forceCreateChildPage: true)))
            {
                var page = window.View;
                // A name of only spaces is trimmed to empty, which is why the refusal echoes
                // "name":"".
                Machine.PostFromPage(page, "{\"action\":\"createChild\",\"name\":\"  \"}");
                Machine.Eventually(() => page.Text.Contains("\"ok\":false,\"name\":\"\",\"error\":\"Please enter a name for the child.\""), "refusal");

                // " Mia " comes back trimmed to "Mia", and an empty password does not block
                // creation.
                Machine.PostFromPage(page, "{\"action\":\"createChild\",\"name\":\" Mia \",\"password\":\"\"}");
                Machine.Eventually(() => page.Text.Contains("\"ok\":true,\"name\":\"Mia\""), "account created");
                using (var context = new PrincipalContext(ContextType.Machine))
                using (var users = GroupPrincipal.FindByIdentity(context, "Users"))
                {
                    Assert.Equal(new[] { "Mia" }, users.GetMembers().Select(m => m.SamAccountName));
                }

                Machine.PostFromPage(page, "{\"action\":\"checkPassword\"}");
                Machine.Eventually(() => page.Text.Contains("{\"type\":\"passwordCheckResult\",\"stillNoPassword\":false}"), "password check");

                Machine.PostFromPage(page, "{\"action\":\"close\"}");
                Machine.Eventually(() => window.Form.IsDisposed, "wizard closed");
            }
        }

        [Fact]
        public void CreateChildAccount_RefusesEmptyLongForbiddenAndTakenNames()
        {
            string error;
            Assert.False(LocalAccountInspector.CreateChildAccount(null, null, out error));
            Assert.Equal("Please enter a name for the child.", error);
            // 21 characters, one over the limit.
            Assert.False(LocalAccountInspector.CreateChildAccount(new string('a', 21), null, out error));
            Assert.Equal("Names must be 20 characters or shorter.", error);
            Assert.False(LocalAccountInspector.CreateChildAccount("Mia?", null, out error));
            Assert.StartsWith("Names can't contain any of:", error);
            // The upper-cased running account name is refused, so the taken-name check ignores
            // case, and the message quotes the name as given.
            Assert.False(LocalAccountInspector.CreateChildAccount(Environment.UserName.ToUpper(), null, out error));
            Assert.Equal($"An account named '{Environment.UserName.ToUpper()}' already exists. Try a different name.", error);
        }

        [Fact]
        public void AssignUsers_ListsTheLocalAccountsWithoutGuest()
        {
            // Guest can be created, yet the listing below leaves it out; the expected order is the
            // running account, then Noah.
            Assert.True(LocalAccountInspector.CreateChildAccount("Guest", null, out _));
            Assert.True(LocalAccountInspector.CreateChildAccount("Noah", "s3cret-pass", out _));

            Assert.Equal(new[] { Environment.UserName, "Noah" }, AssignUsers.GetLocalUserAccounts());
        }

        [Fact]
        public void ComputerId_IsTheSameOnEveryCall()
        {
            var id = ComputerIdentifier.GetUniqueComputerId();
            Assert.Equal(43, id.Length);
            // Portal.RegisterDevice sends this id, so the manager's requests only match that
            // device if the id comes out the same each time.
            Assert.Equal(id, ComputerIdentifier.GetUniqueComputerId());
        }
    }
}
