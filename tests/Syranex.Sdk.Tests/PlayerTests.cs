using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;
using Syranex.Core.Entities.Questions;
using Syranex.Core.JsonTools;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.DataLayer;
using Syranex.Sdk.Exceptions;
using UnityEngine;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class PlayerTests : SdkTest
    {
        private static string[] StoredSubtopicGrades()
        {
            // Keeps the first two characters of each subtopic id, e.g. "g1-add-2" gives "g1".
            return DataContext.Instance.Get<Subtopic>().Select(x => x.id.Substring(0, 2)).Distinct().ToArray();
        }

        [Fact]
        public void RegisterPlayerStoresTheCurrentPlayerAndItsSubtopics()
        {
            SkipSignup();
            bool success = false;

            Run(Players.RegisterPlayer(false, false, true, "Ada", 1, 3, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => success = true, () => { }));

            Assert.True(success);
            Assert.Equal("Ada", Players.GetPlayerName());
            Assert.Equal(Gender.GenderType.Female, Players.GetPlayer().Gender);
            // The avatar key is built from the new player's id, so it only resolves once
            // registration has set the current player.
            Assert.Equal(3, PlayerPrefs.GetInt("skidosavatar_" + Players.GetPlayerId()));
            Assert.Equal(new[] { "g1" }, StoredSubtopicGrades());
            Assert.True(SetupApi.AreQuestionTemplatesSaved());
        }

        [Fact]
        public void RegisterPlayerNeedsANicknameAndAGradeFromZeroToFive()
        {
            SkipSignup();
            // Grade 6 lies outside zero to five and the next call has an empty nickname; each must
            // give the same info message and store no player.
            Run(Players.RegisterPlayer(false, false, false, "Ada", 6, 0, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => { }, () => { }));
            Run(Players.RegisterPlayer(false, false, false, "", 1, 0, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => { }, () => { }));

            Assert.Equal(new[] { "player nickname or grade not set", "player nickname or grade not set" }, Infos);
            Assert.Empty(Players.GetUsersPlayers());
        }

        [Fact]
        public void UpdatePlayerChangesThePlayerHereAndOnTheServer()
        {
            CreatePlayer(1);
            string deviceId = Users.GetUser().Email;
            bool success = false;

            Run(Players.UpdatePlayer(true, false, "Bea", 2, -1, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => success = true, () => { }));

            Assert.True(success);
            Assert.Equal(2, Players.GetPlayerGrade());
            Assert.Equal("Bea", DataContext.Instance.Get<Player>().Single().Nickname);
            // The grade change to 2 must replace the stored g1 subtopics with g2 ones.
            Assert.Equal(new[] { "g2" }, StoredSubtopicGrades());
            // Reads the player back from the server through a fresh login with the user's email in
            // both first arguments; the grade is a double because every decoded number is one.
            Hashtable serverPlayer = (Hashtable)((ArrayList)((Hashtable)Json.JsonDecode(UserManager.Instance.Login(deviceId, deviceId, true, "").text))["userNames"])[0];
            Assert.Equal("Bea", serverPlayer["nickname"]);
            Assert.Equal(2.0, serverPlayer["grade"]);
        }

        [Fact]
        public void LoginWithPlayerMakesItCurrentAndDownloadsItsSubtopics()
        {
            Player first = CreatePlayer(1, "Ada");
            Run(Players.RegisterPlayer(false, false, false, "Bo", 2, 0, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => { }, () => { }));
            // Registering a second player makes it current while the first stays among the user's
            // players.
            Assert.Equal("Bo", Players.GetPlayerName());
            Assert.Equal(2, Players.GetUsersPlayers().Count);
            bool loggedIn = false;

            Run(Players.LoginWithPlayer(first.id, OnInfo, OnError, () => loggedIn = true, () => { }));

            Assert.True(loggedIn);
            Assert.Equal(first.id, Players.GetPlayerId());
            // Bo was registered in grade 2, so seeing only "g1" shows the first player's subtopics
            // were fetched again.
            Assert.Equal(new[] { "g1" }, StoredSubtopicGrades());
        }

        [Fact]
        public void PlayerDetailsAreStored()
        {
            Player player = CreatePlayer(1);
            Assert.Equal(1, Players.GetPlayerGrade());

            Players.SetPlayerGrade(3);
            Players.SetPlayerSubject(Subject.SubjectType.Programming);

            Player stored = DataContext.Instance.Get<Player>(x => x.id == player.id).Single();
            Assert.Equal(3, stored.Grade);
            Assert.Equal(Subject.SubjectType.Programming, stored.Subject);
        }

        [Fact]
        public void SetPlayerSubtopicStoresItAndSavesItsQuestions()
        {
            CreatePlayer(1);
            // Cleared first so the count below only sees questions saved by this call.
            DataContext.Instance.RemoveAllType<QuestionDTO>();

            Run(Players.SetPlayerSubtopic("g1-add-2", "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError));

            Assert.Equal("g1-add-2", Players.GetPlayerSubtopic().id);
            Assert.Equal("g1-add-2", DataContext.Instance.Get<Player>().Single().subtopicId);
            Stopwatch watch = Stopwatch.StartNew();
            // The questions may be saved after Run returns, so this polls for up to five seconds
            // before asserting.
            while (DataContext.Instance.Get<QuestionDTO>().Count < 3 && watch.ElapsedMilliseconds < 5000)
            {
                Thread.Sleep(20);
            }
            Assert.Equal(3, DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == "g1-add-2").Count);
            Assert.Empty(Errors);

            // An empty subtopic id must report exactly one error.
            Run(Players.SetPlayerSubtopic("", "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError));
            Assert.Single(Errors);
        }

        [Fact]
        public void CurrentPlayerIsTheStoredIdOrElseTheUsersFirstPlayer()
        {
            Player first = CreatePlayer(1, "Ada");
            Run(Players.RegisterPlayer(false, false, false, "Bo", 1, 0, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => { }, () => { }));
            Assert.Equal("Bo", PlayerManager.Instance.SetCurrentPlayer().Nickname);

            // An empty stored id falls back to the user's first player and stores that player's
            // id.
            PlayerPrefs.SetString("syranex_playerId", "");
            Assert.Equal(first.id, PlayerManager.Instance.SetCurrentPlayer().id);
            Assert.Equal(first.id, PlayerPrefs.GetString("syranex_playerId"));

            // An id that matches no player throws instead of falling back.
            PlayerPrefs.SetString("syranex_playerId", "gone");
            Assert.Throws<PlayerNotFoundException>(() => PlayerManager.Instance.SetCurrentPlayer());

            PlayerManager.Instance.ClearExistingPlayers();
            // With no players left there is no current player, and reading it throws.
            Assert.Throws<PlayerNotFoundException>(() => PlayerManager.Instance.GetCurrentPlayer());
        }
    }
}
