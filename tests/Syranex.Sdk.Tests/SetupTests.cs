/*
 * Checks the setup interface against the backend server: connectivity, the saved-templates flag,
 * downloading a grade's subtopics with their templates and questions, asset bundles, session
 * settings, screen data, the device's email and log filtering. A download either calls the success
 * callback, reports through the info callback when offline, or passes the server's message to the
 * error callback. The tests find out which of these happened by reading the stored data,
 * PlayerPrefs and the Infos and Errors lists.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Syranex.Core;
using Syranex.Core.Entities.Questions;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.DataLayer;
using Syranex.Sdk.Interface;
using Syranex.Sdk.Util;
using UnityEngine;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class SetupTests : SdkTest
    {
        [Fact]
        public void SetupChoosesTheLocalBackendAndStartReadsTheSavedFlag()
        {
            bool reachable = false;
            SetupApi.GetConnectivity(x => reachable = x);
            Assert.True(reachable);

            // A fresh SetupInterface reads the stored flag when it is added, so a value of 4 set
            // beforehand counts as saved.
            PlayerPrefs.SetFloat("syranex_baseSaved", 4f);
            new GameObject().AddComponent<SetupInterface>();
            Assert.True(SetupApi.AreQuestionTemplatesSaved());

            SetupApi.ResetQuestionTemplatesSaved();
            Assert.False(SetupApi.AreQuestionTemplatesSaved());
        }

        [Fact]
        public void DownloadSubtopicsStoresTheGradesSubtopicsTemplatesAndQuestions()
        {
            bool finished = false;
            // A template saved before the download must be gone afterwards, which shows that the
            // download replaces the stored templates instead of adding to them.
            DataContext.Instance.Save(new Template() { id = "tpl-old" });
            Run(SetupApi.DownloadSubtopics(Subject.SubjectType.Mathematics, 2, OnInfo, OnError, () => finished = true));

            Assert.True(finished);
            Assert.True(SetupApi.AreQuestionTemplatesSaved());
            Assert.Equal(5, DataContext.Instance.Get<Subtopic>(x => x.id.StartsWith("g2-")).Count);
            Assert.Empty(DataContext.Instance.Get<Subtopic>(x => x.id.StartsWith("g1-")));
            Assert.Equal(15, DataContext.Instance.Get<Syranex.Core.Entities.DTO.QuestionDTO>().Count);
            Assert.NotNull(DataContext.Instance.Get<Template>(x => x.id == "tpl-add").FirstOrDefault());
            Assert.Empty(DataContext.Instance.Get<Template>(x => x.id == "tpl-old"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void DownloadSubtopicsOfflineOnlyInforms()
        {
            Application.internetReachability = NetworkReachability.NotReachable;
            bool finished = false;

            Run(SetupApi.DownloadSubtopics(Subject.SubjectType.Mathematics, 1, OnInfo, OnError, () => finished = true));

            // Offline, the routine stops after the info message without calling the finished
            // callback or reporting an error.
            Assert.False(finished);
            Assert.Equal(new[] { "Please check your internet connection." }, Infos);
            Assert.Empty(Errors);
        }

        [Fact]
        public void DownloadSubtopicsPassesOnTheServersMessage()
        {
            // The server has no subtopics for Programming, and its message reaches the error
            // callback word for word.
            Run(SetupApi.DownloadSubtopics(Subject.SubjectType.Programming, 1, OnInfo, OnError, () => { }));

            Assert.Equal(new[] { "No subtopics for this subject, grade or id" }, Errors);

            int errorThread = 0;
            // A list holding a plain string is not a subtopic, so saving fails. errorThread starts
            // at 0, which no managed thread id takes, and the assertion checks that the error
            // callback ran on the test's own thread.
            Run(SetupManager.Instance.SaveSubtopics(new ArrayList { "no subtopic" }, null, (message, table) => errorThread = Environment.CurrentManagedThreadId, () => { }));
            Assert.Equal(Environment.CurrentManagedThreadId, errorThread);
        }

        [Fact]
        public void SavedSubtopicsTakeTheNamesOfTheirLanguage()
        {
            // Names are stored in the system language at download time, so switching to German
            // first yields the German names.
            Application.systemLanguage = SystemLanguage.German;

            Run(SetupApi.DownloadSubtopics(Subject.SubjectType.Mathematics, 1, OnInfo, OnError, () => { }));

            Assert.Empty(Errors);
            Subtopic saved = DataContext.Instance.Get<Subtopic>(x => x.id == "g1-add-1").Single();
            Assert.Equal("Addieren bis 5", saved.subtopic.localisedName);
            Assert.Equal("Addieren", saved.operation.localisedName);
        }

        [Fact]
        public void DownloadAssetBundleHandsOnTheBundle()
        {
            AssetBundle bundle = null;
            SetupApi.DownloadAssetBundle(SetupInterface.AssetBundleType.Sounds, "player", "user", "device", "model", 1, "en", "os", "portrait", "game", 2,
                OnInfo, (message, table) => Errors.Add(message), (x, type) => bundle = x);
            Assert.Equal("bundle:sounds:2", Encoding.UTF8.GetString(bundle.bytes));

            // An empty player id is rejected even though a user id is given. The success callback
            // here would clear bundle, but only the error is expected.
            SetupApi.DownloadAssetBundle(SetupInterface.AssetBundleType.Sounds, "", "user", "device", "model", 1, "en", "os", "portrait", "game", 2,
                OnInfo, (message, table) => Errors.Add(message), (x, type) => bundle = null);
            Assert.Equal(new[] { "playerId or userId cannot be empty" }, Errors);
        }

        [Fact]
        public void DownloadSessionSettingsStoresTheRuleAndThePreferences()
        {
            SessionRule rule = null;
            Hashtable crossPromotion = null;

            SetupApi.DownloadSessionSettings("game", "ios", "user", "en", "rule-daily-30", "1", OnInfo, (message, table) => Errors.Add(message),
                x => rule = x, x => crossPromotion = x);

            Assert.Equal("rule-daily-30", rule.id);
            // The rule also reaches the subscription interface, whose copy reports a Duration of
            // 30.
            Assert.Equal(30, SubscriptionInteface.GetInstance().GetSessionRule().Duration);
            Assert.NotNull(crossPromotion);
            Assert.Equal(1, PlayerPrefs.GetInt("crossPromotionActive"));
            Assert.Equal(2, PlayerPrefs.GetInt("crossPromotionDisplayLimit"));
            Assert.EndsWith("daily-limit.mp4", PlayerPrefs.GetString("syranex_DailyLimitVideoUrl"));
        }

        [Fact]
        public void ScreenDataAndDeviceEmailComeFromTheServer()
        {
            string screens = null;
            SetupApi.GetScreenData("game-7", true, x => screens = x, x => Errors.Add(x));
            Assert.Contains("game-7", screens);

            SkipSignup("device-email-test");
            Users.SignupUpdate("device@example.com", "secret", true, OnInfo, (message, table) => Errors.Add(message), () => { });
            string email = null;
            SetupApi.GetDeviceEmail("device-email-test", x => email = x);
            Assert.Contains("device@example.com", email);

            // Pointing the static backend address at a missing path makes the server answer 404,
            // and that status text reaches the error callback. The earlier calls in this test run
            // before the change.
            Syranex.Sdk.Network.Backend.SyranexBackendAddress = "http://localhost:8080/missing";
            SetupApi.GetScreenData("game-8", true, x => screens = x, x => Errors.Add(x));
            Assert.Equal(new[] { "404 Not Found" }, Errors);
        }

        [Fact]
        public void LogDropsMessagesAboveTheLevel()
        {
            TextWriter output = Console.Out;
            StringWriter written = new StringWriter();
            // Console output is captured so the test can see what the log writes.
            Console.SetOut(written);
            try
            {
                SyranexLog.SetLogLevel("warning");
                SyranexLog.write("dropped message", SyranexLogType.Debug);
                SyranexLog.write("kept message", SyranexLogType.Warning);
            }
            finally
            {
                // This is restored in finally so that a failed write cannot leave the console
                // redirected or the level at warning for later tests; debug matches the level
                // given to Setup.
                Console.SetOut(output);
                SyranexLog.SetLogLevel("debug");
            }

            Assert.DoesNotContain("dropped message", written.ToString());
            Assert.Contains("kept message", written.ToString());
        }
    }
}
