/*
 * Gives every SDK test a shared host and a fresh starting point. The static constructor starts the
 * backend server once and puts the SDK interfaces on one Game object. The instance constructor,
 * which xUnit runs before each test, resets PlayerPrefs, reachability and language, sets the SDK
 * up on a new database path and clears the players. Tests then reach the interfaces through the
 * static properties, collect callback messages in Infos and Errors, and drive coroutines through
 * Run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Backend.Stub;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.Interface;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syranex.Sdk.Tests
{
    public class Game : MonoBehaviour
    {
    }

    /// <summary>
    /// Joins the SDK as a game does: its components on one game object, set up against the backend
    /// stand-in on localhost, with a database path and PlayerPrefs of each test's own.
    /// </summary>
    public abstract class SdkTest
    {
        /// <summary>
        /// Shared by all tests for the whole run, which is one reason the assembly turns off
        /// parallel test execution.
        /// </summary>
        protected static readonly Game Game;
        protected readonly List<string> Infos = new List<string>();
        protected readonly List<string> Errors = new List<string>();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own database directory
        /// under the temp folder.
        /// </summary>
        protected readonly string DbPath = Path.Combine(Path.GetTempPath(), "syranex-tests", Guid.NewGuid().ToString("N"));

        static SdkTest()
        {
            BackendServer.Start();
            Game = new GameObject().AddComponent<Game>();
            MonoInterface<SetupInterface>.CreateInstance(Game);
            MonoInterface<UserInterface>.CreateInstance(Game);
            MonoInterface<PlayerInterface>.CreateInstance(Game);
            MonoInterface<QuestionInterface>.CreateInstance(Game);
            MonoInterface<StatisticInterface>.CreateInstance(Game);
            MonoInterface<SubscriptionInteface>.CreateInstance(Game);
            MonoInterface<CrossPromotionInterface>.CreateInstance(Game);
        }

        protected SdkTest()
        {
            PlayerPrefs.DeleteAll();
            // Some tests go offline or switch the language through these statics, and resetting
            // them here keeps that from reaching the next test.
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            Application.systemLanguage = SystemLanguage.English;
            SetupApi.Setup(false, true, DbPath, "game", "account", "password", "debug");
            SetupApi.ResetQuestionTemplatesSaved();
            PlayerManager.Instance.ClearExistingPlayers();
        }

        protected static SetupInterface SetupApi { get { return SetupInterface.GetInstance(); } }
        protected static UserInterface Users { get { return UserInterface.GetInstance(); } }
        protected static PlayerInterface Players { get { return PlayerInterface.GetInstance(); } }
        protected static QuestionInterface Questions { get { return QuestionInterface.GetInstance(); } }
        protected static StatisticInterface Statistics { get { return StatisticInterface.GetInstance(); } }

        protected void OnInfo(string message)
        {
            Infos.Add(message);
        }

        /// <summary>
        /// The details object is dropped and only the message is recorded.
        /// </summary>
        protected void OnError(string message, object details)
        {
            Errors.Add(message);
        }

        protected void Run(IEnumerator routine)
        {
            // Assertions written right after Run rely on the routine having finished by the time
            // StartCoroutine returns.
            Game.StartCoroutine(routine);
        }

        protected User SkipSignup(string deviceId = null)
        {
            // A new device id is made for each call unless one is given, so calls without an id do
            // not reuse another test's device.
            Users.SkipSignup(deviceId ?? Guid.NewGuid().ToString("N"), OnInfo, OnError, count => { }, () => { });
            return Users.GetUser();
        }

        /// <summary>
        /// An anonymous user with one player of the grade, its subtopics saved.
        /// </summary>
        protected Player CreatePlayer(int grade = 1, string nickname = "Ada")
        {
            SkipSignup();
            Run(Players.RegisterPlayer(false, false, true, nickname, grade, 0, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => { }, () => { }));
            return Players.GetPlayer();
        }
    }
}
