using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace RenroRel.Tests
{
    public class ClientTests
    {
        [Fact]
        public void LoginRefusesWrongPasswordsAndTwoStepAccounts()
        {
            using (new StandIn())
            {
                var client = new BelvilixApiClient();
                Assert.Equal("用户名或密码错误。", Assert.Throws<BelvilixApiException>(() => client.Login("demo", "wrong-pass")).Message);
                BelvilixApiException twoStep = Assert.Throws<BelvilixApiException>(() => client.Login("guarded", "guarded-pass-1"));
                Assert.Equal("该账号启用了两步验证，请先在 BELVILIX API 网页完成登录。", twoStep.Message);
                // A refused login, including a two-step account whose password was right, must
                // leave no session file behind.
                Assert.False(File.Exists(Sandbox.SessionFile));
            }
        }

        [Fact]
        public void RestoreDropsARefusedSessionButKeepsOneTheNetworkFailed()
        {
            using (var standIn = new StandIn())
            {
                SessionStore.Save(new SessionRecord { user_id = 1, username = "demo", access_token = "stale", portal_url = standIn.Server.Url });
                Assert.False(new BelvilixApiClient().RestoreSession());
                Assert.False(File.Exists(Sandbox.SessionFile));

                // After a real login has saved a valid record, stopping the server makes the next
                // restore fail on the connection rather than on a refusal, so the file must
                // survive.
                StandIn.LoggedIn();
                standIn.Server.Dispose();
                Assert.False(new BelvilixApiClient().RestoreSession());
                Assert.True(File.Exists(Sandbox.SessionFile));
            }
        }

        [Fact]
        public void DesktopKeyIsCreatedOnceThenReused()
        {
            using (new StandIn())
            {
                BelvilixApiClient client = StandIn.LoggedIn();
                AccountSnapshot first = client.LoadAccountSnapshot();
                AccountSnapshot second = client.LoadAccountSnapshot();
                Assert.Equal(first.ApiKey, second.ApiKey);
                Assert.Equal("BELVILIX API Desktop", second.TokenName);
                Assert.Equal("auto", second.TokenGroup);
            }
        }

        [Fact]
        public void PortalWithoutAQuotaUnitOrUserGroupsFallsBackToDefaults()
        {
            // demo's own group has no ratio and no other group is open to demo, so the portal's
            // group list is empty and the public table prices the models.
            string data = DataWith(d =>
            {
                // A zero here is expected to come back as 500000 in the snapshot.
                d["quota_per_unit"] = 0;
                d["usable_groups"] = new object[0];
                ((Dictionary<string, object>)((object[])d["users"])[0])["group"] = "beta";
            });
            using (new StandIn(data))
            {
                AccountSnapshot snapshot = StandIn.LoggedIn().LoadAccountSnapshot();
                Assert.Equal(500000.0, snapshot.QuotaPerUnit);
                ModelPricingInfo price = snapshot.Pricing.Single(p => p.ModelName == "gpt-6.1-sol");
                Assert.Equal("default", price.Group);
                Assert.Equal(2.5, price.InputPrice, 6);
                Assert.DoesNotContain(snapshot.Pricing, p => p.ModelName == "claude-haiku-5-5");
            }
        }

        [Fact]
        public void PptServiceRefusalReachesTheCaller()
        {
            using (new StandIn())
            {
                // With no login at all, the lease must fail as an authentication failure.
                Assert.True(Assert.Throws<BelvilixApiException>(() => new BelvilixApiClient().RequestPptLease("device-1")).IsAuthenticationFailure);

                BelvilixApiClient client = StandIn.LoggedIn();
                BelvilixApiException lease = Assert.Throws<BelvilixApiException>(() => client.RequestPptLease("device-1"));
                Assert.Equal("PPT 服务未授权此设备，无法发放制作包。", lease.Message);
                Assert.False(lease.IsAuthenticationFailure);
                Assert.Equal(lease.Message, Assert.Throws<BelvilixApiException>(() => client.ReportPptJob("job-1", "failed", "")).Message);
                client.ReportPptJob("", "failed", "");
            }
        }

        private static string DataWith(System.Action<Dictionary<string, object>> change)
        {
            var json = new JavaScriptSerializer();
            var data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(StandIn.DataFile));
            change(data);
            string path = Path.Combine(Sandbox.Root, "portal-data-changed.json");
            File.WriteAllText(path, json.Serialize(data));
            return path;
        }
    }
}
