/*
 * Tests registration, login, skipping signup, upgrading a skipped user, password reset and
 * accepting terms against the backend server. Each test drives the user interface with callbacks
 * that fill Infos and Errors, then checks the stored user, PlayerPrefs or what the server returns.
 * Failures the user can act on, such as a taken email or a wrong password, arrive through the info
 * callback. Unusable replies arrive through the error callback.
 */
using System;
using System.Collections;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.JsonTools;
using Syranex.Sdk.BusinessLogicLayer;
using UnityEngine;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class UserTests : SdkTest
    {
        /// <summary>
        /// The backend server keeps its users for the whole run, so every registration needs an
        /// email that no other test has used.
        /// </summary>
        private static string NewEmail()
        {
            return Guid.NewGuid().ToString("N") + "@example.com";
        }

        private void Register(string email, string password = "secret", bool termsConfirmed = true)
        {
            Users.RegisterNewUser(email, password, termsConfirmed, OnInfo, (message, table) => Errors.Add(message), () => { });
        }

        /// <summary>
        /// What the server answers a login of the device's anonymous user.
        /// </summary>
        private static Hashtable ServerLogin(string deviceId)
        {
            // Reads the reply of the manager's login call directly, without the user interface, so
            // the test can see server fields such as termsConfirmed.
            WWW www = UserManager.Instance.Login(deviceId, deviceId, true, "");
            return (Hashtable)Json.JsonDecode(www.text);
        }

        [Fact]
        public void RegisterNewUserStoresTheUser()
        {
            string email = NewEmail();
            bool success = false;

            Users.RegisterNewUser(email, "secret", true, OnInfo, (message, table) => Errors.Add(message), () => success = true);

            Assert.True(success);
            Assert.True(Users.HasUser());
            Assert.Equal(email, Users.GetUser().Email);
            Assert.True(Users.HasSignedUp());
        }

        [Fact]
        public void RegisterNewUserReportsMissingInputAndTakenEmail()
        {
            string email = NewEmail();
            Register("");
            Assert.Equal("Email or password not set", Infos[0]);

            // The first registration of this email succeeds without any info message, so the
            // taken-email message is the second entry.
            Register(email);
            Register(email, "other");
            Assert.Equal(2, Infos.Count);
            Assert.Contains("taken", Infos[1]);
            Assert.Empty(Errors);
        }

        [Fact]
        public void RegisterNewUserReportsAMalformedReplyAndNoConnection()
        {
            // Appending the action to this address gets a reply that is not a usable registration
            // response, and that goes to the error callback.
            Syranex.Sdk.Network.Backend.SyranexBackendAddress = "http://localhost:8080/icon.png?action=";
            Register(NewEmail());
            Assert.Equal(new[] { "RegisterUser, response error." }, Errors);

            Application.internetReachability = NetworkReachability.NotReachable;
            Register(NewEmail());
            Assert.Equal(new[] { "Please check your internet connection." }, Infos);
            Assert.False(Users.HasUser());
        }

        [Fact]
        public void LoginStoresTheUserPlayersAndSubtopics()
        {
            string email = NewEmail();
            Register(email, termsConfirmed: false);
            Run(Players.RegisterPlayer(false, true, false, "Max", 2, 0, "device", "", Subject.SubjectType.Mathematics, OnInfo, OnError, () => { }, () => { }));
            string playerId = Players.GetPlayerId();
            // Clearing the local players and the templates flag makes the login itself restore
            // them.
            PlayerManager.Instance.ClearExistingPlayers();
            SetupApi.ResetQuestionTemplatesSaved();
            int count = -1;

            Users.Login(email, "secret", "device", false, OnInfo, OnError, x => count = x, () => { });

            // count is the number of players the login hands back, here the one registered above.
            Assert.Equal(1, count);
            Assert.Equal(playerId, Players.GetPlayerId());
            Assert.Equal("Max", Players.GetPlayerName());
            Assert.True(SetupApi.AreQuestionTemplatesSaved());
            Assert.Equal(email, Users.GetUser().Email);
            // The user was registered with terms unconfirmed, and the login carries that over as
            // 0.
            Assert.Equal(0, PlayerPrefs.GetInt("syranex_termsAccepted"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void LoginWithAWrongPasswordPassesOnTheServersMessage()
        {
            string email = NewEmail();
            Register(email);
            bool success = false;

            Users.Login(email, "wrong", "device", false, OnInfo, OnError, x => success = true, () => { });

            Assert.False(success);
            Assert.Contains("Wrong", Infos[0]);
        }

        [Fact]
        public void SkipSignupStoresTheDevicesAnonymousUser()
        {
            int count = -1;
            Users.SkipSignup("skip-device", OnInfo, OnError, x => count = x, () => { });

            // A skipped signup stores the device id as the user's Email and hands back 0 players.
            Assert.Equal(0, count);
            Assert.Equal(User.RegistrationStatus.SkippedSignup, Users.GetUser().anonymous);
            Assert.Equal("skip-device", Users.GetUser().Email);
            Assert.False(Users.HasSignedUp());
        }

        [Fact]
        public void SignupUpdateRegistersTheSkippedUser()
        {
            User skipped = SkipSignup();
            string email = NewEmail();
            bool success = false;

            Users.SignupUpdate(email, "secret", true, OnInfo, (message, table) => Errors.Add(message), () => success = true);

            Assert.True(success);
            // The upgrade keeps the anonymous user's id while setting its email.
            Assert.Equal(skipped.id, Users.GetUser().id);
            Assert.Equal(email, Users.GetUser().Email);
            Assert.True(Users.HasSignedUp());
        }

        [Fact]
        public void FailedSignupUpdateLeavesTheStoredUser()
        {
            string taken = NewEmail();
            Register(taken);
            User skipped = SkipSignup();

            // The email was taken by the registration above, so the update fails with an info
            // message and the stored user keeps its device id as Email.
            Users.SignupUpdate(taken, "secret", true, OnInfo, (message, table) => Errors.Add(message), () => { });

            Assert.Contains("taken", Infos[0]);
            Assert.Equal(skipped.Email, Users.GetUser().Email);
            Assert.False(Users.HasSignedUp());
        }

        [Fact]
        public void ResetPasswordReportsSuccessUnknownAndEmptyEmail()
        {
            string email = NewEmail();
            Register(email);
            string success = null;

            // Three resets run in order: a registered email succeeds, while an unknown email and
            // an empty one each add an info message.
            Run(Users.ResetPassword(email, OnInfo, (message, table) => Errors.Add(message), x => success = x));
            Run(Users.ResetPassword(NewEmail(), OnInfo, (message, table) => Errors.Add(message), x => success = x));
            Run(Users.ResetPassword("", OnInfo, (message, table) => Errors.Add(message), x => success = x));

            Assert.Equal("Please check your email", success);
            Assert.Equal(2, Infos.Count);
            Assert.Contains("No user", Infos[0]);
            Assert.Equal("Email field cannot be empty", Infos[1]);
            Assert.Empty(Errors);
        }

        [Fact]
        public void AcceptTermsConfirmsThemOnTheServer()
        {
            SkipSignup("terms-device");
            Assert.True(Users.HasUser());
            // The JSON decoder gives numbers as doubles, hence 0.0 and 1.0.
            Assert.Equal(0.0, ServerLogin("terms-device")["termsConfirmed"]);

            Users.AcceptTerms();

            Assert.Equal(1.0, ServerLogin("terms-device")["termsConfirmed"]);
        }
    }
}
