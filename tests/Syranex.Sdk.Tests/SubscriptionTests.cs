/*
 * Tests the subscription interface against the backend server: sending a receipt and reading
 * subscription info, reporting sessions and checking the daily limit, and downloading the session
 * rule. Results are read back from the PlayerPrefs keys the SDK writes.
 * BackendServer.MakeSubscriber turns a user into a subscriber on the server side.
 */
using Backend.Stub;
using Syranex.Core;
using Syranex.Sdk.Interface;
using UnityEngine;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class SubscriptionTests : SdkTest
    {
        private static SubscriptionInteface Subscriptions { get { return SubscriptionInteface.GetInstance(); } }

        [Fact]
        public void PurchasesStayUnpaidUnlessTheTestMakesASubscriber()
        {
            string userId = SkipSignup().id;
            bool receipt = false;
            bool info = false;

            Run(Subscriptions.SendReceipt("{\"Payload\": \"receipt-data\"}", "product", "bundle", "com.example.game", OnInfo, (message, table) => Errors.Add(message), () => receipt = true));
            Run(Subscriptions.GetSubscriptionInfo("product", "device", "com.example.game", OnInfo, (message, table) => Errors.Add(message), () => info = true));

            Assert.True(receipt && info);
            // A receipt alone does not mark a purchase: the Purchased key stays empty until the
            // server holds the user as a subscriber.
            Assert.Equal("", PlayerPrefs.GetString("syranex_Purchased"));

            BackendServer.MakeSubscriber(userId);
            Run(Subscriptions.GetSubscriptionInfo("product", "device", "com.example.game", OnInfo, (message, table) => Errors.Add(message), () => { }));
            Assert.Equal("Subscription", PlayerPrefs.GetString("syranex_Purchased"));
        }

        [Fact]
        public void DailyLimitCountsTheSessionsToldToday()
        {
            string userId = SkipSignup().id;
            bool done = false;
            // SessionDone is called directly, not through Run, and its done callback is checked
            // afterwards.
            Subscriptions.SessionDone(userId, 12, OnInfo, (message, table) => Errors.Add(message), () => done = true);

            Run(Subscriptions.CheckDailyLimit(OnInfo, (message, table) => Errors.Add(message)));

            Assert.True(done);
            // 18 is 30 minus the 12 minutes reported above, 30 being the Duration that SetupTests
            // read for rule-daily-30.
            Assert.Equal(18, PlayerPrefs.GetInt("syranex_remainingMinutes"));
            Assert.Equal(0, PlayerPrefs.GetInt("syranex_SessionLimitReached"));
            Assert.Equal(0, PlayerPrefs.GetInt("syranex_MaxSessionDurationReached"));
        }

        [Fact]
        public void SessionRuleIsStoredAndItsEndToldToTheServer()
        {
            string userId = SkipSignup().id;
            bool reached = false;

            Subscriptions.DownloadSessionRule(userId, "ios", 1, OnInfo, (message, table) => Errors.Add(message));
            SessionRule rule = Subscriptions.GetSessionRule();
            // Once the server has been told the maximum duration was reached, CheckDailyLimit is
            // expected to set the MaxSessionDurationReached key to 1.
            Subscriptions.SessionMaxDurationReached(userId, OnInfo, (message, table) => Errors.Add(message), () => reached = true);
            Run(Subscriptions.CheckDailyLimit(OnInfo, (message, table) => Errors.Add(message)));

            Assert.Equal("rule-daily-30", rule.id);
            Assert.Equal(10, rule.MaxSessionTime);
            Assert.True(reached);
            Assert.Equal(1, PlayerPrefs.GetInt("syranex_MaxSessionDurationReached"));
        }
    }
}
