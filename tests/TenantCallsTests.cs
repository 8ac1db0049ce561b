/*
 * Tests user, group, domain, Exchange, throttling and OneDrive calls against a local M365Service
 * seeded with one tenant. The fixture builds that service from a JSON seed and sets
 * O365_SERVICE_URL to its Url before any test runs. Each test gets its token through Token(),
 * which first asserts that ServiceUrls.Graph resolves to that service. Because the class shares
 * one fixture, every test talks to the same service instance and its state.
 */
using CommonAPI;
using LocalOprations;
using MOCommunicator;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using Xunit;

namespace Tests
{
    // One stand-in for the class; ServiceUrls reads O365_SERVICE_URL once, so it is set here first.
    public sealed class TenantFixture : IDisposable
    {
        public const string TenantId = "33333333-3333-3333-3333-333333333333";
        /// <summary>
        /// Set above 100 so the user list cannot arrive in a single page.
        /// </summary>
        public const int UserCount = 130;
        public M365Service Service { get; }

        public TenantFixture()
        {
            // Builds user0 to user129, each with display name "User i", so the expected names can
            // be derived from the index.
            JArray users = new JArray(Enumerable.Range(0, UserCount).Select(i => new JObject { ["userPrincipalName"] = $"user{i}@tc.example", ["displayName"] = $"User {i}" }));
            JObject seed = new JObject
            {
                ["tenants"] = new JArray(new JObject
                {
                    ["id"] = TenantId, ["clientId"] = "tc-app", ["clientSecret"] = "tc-secret",
                    ["domains"] = new JArray("tc.onmicrosoft.example", "tc.example"), ["defaultDomain"] = "tc.example",
                    ["users"] = users,
                    ["groups"] = new JArray(new JObject { ["displayName"] = "Sales", ["mail"] = "sales@tc.example" }, new JObject { ["displayName"] = "Staff" })
                })
            };
            Service = new M365Service(seed);
            // The Url exists only once the service is built, so the variable is set here, before
            // any test can read ServiceUrls.
            Environment.SetEnvironmentVariable("O365_SERVICE_URL", Service.Url);
        }

        // A Graph token for the seed tenant, once the calls are known to go to the stand-in.
        public string Token()
        {
            // Fails fast if Graph calls would go to a different host, for example because
            // ServiceUrls was read before the variable was set.
            Assert.Equal(Service.Url, ServiceUrls.Graph);
            string error = null;
            string token = new TokkenHandler(TenantId, "tc-app", "tc-secret").GetToken(ref error);
            Assert.Null(error);
            return token;
        }

        public void Dispose() => Service.Dispose();
    }

    public class TenantCallsTests : IClassFixture<TenantFixture>
    {
        private readonly TenantFixture m_Tenant;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test logs under its own random name.
        /// </summary>
        private readonly LogGenerator m_Logger = new LogGenerator("tenant", "tc-" + Guid.NewGuid().ToString("N"));

        public TenantCallsTests(TenantFixture tenant)
        {
            m_Tenant = tenant;
        }

        [Fact]
        public void UsersAreListedAcrossPages()
        {
            string error = null;
            List<GraphUserModel> users = new UserOperations(m_Logger).GetUsers(m_Tenant.Token(), ref error);
            Assert.Null(error);
            // The stand-in pages by 100.
            Assert.Subset(Enumerable.Range(0, TenantFixture.UserCount).Select(i => $"user{i}@tc.example").ToHashSet(), users.Select(u => u.UserPrincipalName).ToHashSet());
            // Equal counts of users and distinct ids show that no user came back twice across
            // pages.
            Assert.Equal(users.Count, users.Select(u => u.Id).Distinct().Count());
            // User 129 is the last seeded entry, past the first 100, so finding it shows that the
            // following page was read.
            Assert.Equal("User 129", users.Single(u => u.UserPrincipalName == "user129@tc.example").DisplayName);
        }

        [Fact]
        public void UserIsCreatedInTheTenant()
        {
            string error = null, upn = "new-" + Guid.NewGuid().ToString("N") + "@tc.example";
            GraphUserModel model = new GraphUserModel
            {
                DisplayName = "New User", UserPrincipalName = upn, MailNickname = "new", AccountEnabled = true, JobTitle = "Tester",
                PasswordProfile = new PasswordProfileModel { ForceChangePasswordNextSignIn = true, Password = "P@ssw0rd-" + Guid.NewGuid() }
            };
            string id = new UserOperations(m_Logger).CreateUser(model, m_Tenant.Token(), ref error);

            // Reads the service's own state so the test checks the stored user, not just the id
            // CreateUser returned.
            JToken created = m_Tenant.Service.State()["tenants"][0]["users"].Single(u => (string)u["userPrincipalName"] == upn);
            Assert.Equal(id, (string)created["id"]);
            Assert.Equal(("New User", "Tester"), ((string)created["displayName"], (string)created["jobTitle"]));
        }

        [Fact]
        public void GroupsAreListed()
        {
            string error = null;
            List<GroupDetail> groups = new GroupOperations(m_Logger).GetGroups(m_Tenant.Token(), ref error);
            Assert.Null(error);
            Assert.Equal(new[] { "Sales", "Staff" }, groups.Select(g => g.DisplayName));
        }

        [Fact]
        public void DefaultDomainIsRead()
        {
            string error = null;
            Assert.Equal("tc.example", new OtherOpearations().GetDomainName(m_Tenant.Token(), ref error));
            Assert.Null(error);
        }

        [Fact]
        public void ExchangeServiceIsMadeWithoutALogger()
        {
            m_Tenant.Token();
            string error = null;
            Assert.NotNull(new TokkenHandler(TenantFixture.TenantId, "tc-app", "tc-secret").GetExchangeService(ref error));
            // On success this call leaves error as an empty string, not null.
            Assert.Equal("", error);
        }

        [Fact]
        public void ThrottledCallWaitsTheRetryAfterSeconds()
        {
            m_Tenant.Token(); // the connectivity probe after a 429 goes to the stand-in
            RestResponse Throttled() => new RestResponse { StatusCode = (HttpStatusCode)429, ResponseStatus = ResponseStatus.Completed, Headers = new[] { new HeaderParameter("Retry-After", "1") } };
            RestResponse Ok() => new RestResponse { StatusCode = HttpStatusCode.OK, IsSuccessStatusCode = true, ResponseStatus = ResponseStatus.Completed };
            // With 3 retries the retry loop waits once; with 1 the throttling loop after it does.
            foreach ((int maxRetries, int throttled) in new[] { (3, 1), (1, 2) })
            {
                int calls = 0;
                string error = null;
                Stopwatch watch = Stopwatch.StartNew();
                // The counter makes the first throttled calls return 429 and every later call
                // return OK.
                RestResponse response = RetryHelper.ExecuteWithRetry(() => ++calls <= throttled ? Throttled() : Ok(), ref error, m_Logger, maxRetries: maxRetries);
                Assert.True(response.IsSuccessful);
                // Taking at least 1 second shows that the 1-second Retry-After was honoured at
                // least once; the 5-second cap catches extra waits.
                Assert.InRange(watch.Elapsed.TotalSeconds, 1, 5);
            }
        }

        [Fact]
        public void DriveFolderOfANameAlreadyThereIsReused()
        {
            // Runs the Graph URL check before OneDriveOperations fetches tokens through its own
            // handler.
            m_Tenant.Token();
            string error = null;
            // A fresh id per run keeps this handler's execution status apart from other runs.
            CExecutionHandlerForBackend handler = new CExecutionHandlerForBackend(new XmlExecutionStatusService(), "tc-" + Guid.NewGuid().ToString("N"));
            OneDriveOperations drive = new OneDriveOperations(new TokkenHandler(TenantFixture.TenantId, "tc-app", "tc-secret"), m_Logger, handler);
            string first = drive.CreateFolder("Reports", "", "user1@tc.example", ref error);
            Assert.False(string.IsNullOrEmpty(first));
            // The second call with the same name and user must return the first folder's id rather
            // than a new one.
            Assert.Equal(first, drive.CreateFolder("Reports", "", "user1@tc.example", ref error));
            // Neither CreateFolder call may have set an error.
            Assert.Equal("", error);
        }
    }
}
