/*
 * Handles the user account side of the SDK by keeping the current user's id in PlayerPrefs under
 * "syranex_userId" and the user records in the local object store through DataContext. The request
 * methods build a Hashtable body and hand it, with an endpoint path, to the inherited
 * ExecuteRequest. They return the resulting WWW without waiting for it or reading it, so the
 * caller handles completion and the response. Most bodies carry a language code taken from the
 * Unity system language at the time of the call. ClearExistingUser undoes the stored state and
 * then clears players through PlayerManager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;

namespace Syranex.Sdk.BusinessLogicLayer
{
    ///<summary>This class hold the user methods.</summary>
    ///<remarks>These methods use manager classes to handle the operations.</remarks>
    public class UserManager : AManager<UserManager>
    {
        /// <summary>
        /// Uses the same two checks as GetCurrentUser, a non-empty stored id and a matching stored
        /// User, but returns false instead of throwing, so callers can test before calling
        /// GetCurrentUser.
        /// </summary>
        internal bool HasCurrentUser()
        {

            // PlayerPrefs.GetString returns an empty string when the key was never set, so a
            // missing key and a blanked id are handled the same way.
            string userId = UnityEngine.PlayerPrefs.GetString("syranex_userId");

            if (string.IsNullOrEmpty(userId))
                return false;

            // A skip of 0 and no count load every User whose id matches.
            List<User> users = DataLayer.DataContext.Instance.Get<User>(x => x.id == userId, 0);

            return users != null && users.Any();
        }

        internal User GetCurrentUser()
        {
            string userId = UnityEngine.PlayerPrefs.GetString("syranex_userId");

            if (string.IsNullOrEmpty(userId))
            {
                // Reports through SyranexError first and then throws, so the caller still gets an
                // exception after the report.
                SyranexError.ThrowSyranexError("GetCurrentUser, default userId not found", "", new System.Diagnostics.StackTrace(), true);
                throw new Exceptions.UserNotFoundException("Default userId not found");
            }

            var users = DataLayer.DataContext.Instance.Get<User>(x => x.id == userId, 0);

            if (users == null || !users.Any())
            {
                SyranexError.ThrowSyranexError("GetCurrentUser, default user not found", "", new System.Diagnostics.StackTrace(), true);
                throw new Exceptions.UserNotFoundException("Default user not found");
            }

            // If more than one stored User has the id, the first one returned by the query wins.
            User user = users.FirstOrDefault();
            return user;
        }

        /// <summary>
        /// Sends the sign-up data and adds the deeplink entry only when deeplinkInfo is not null.
        /// </summary>
        internal UnityEngine.WWW CreateUser(string email, string password, bool termsConfirmed, Dictionary<string, string> deeplinkInfo)
        {
            Hashtable requestBody = new Hashtable();
            requestBody.Add("email", email);
            requestBody.Add("password", password);
            // Convert.ToInt32 turns the flag into 1 for true and 0 for false, which is the form
            // every flag in this class is sent in.
            requestBody.Add("termsConfirmed", Convert.ToInt32(termsConfirmed));
            requestBody.Add("language", Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString()));

            if (deeplinkInfo != null)
                requestBody.Add("deeplink", deeplinkInfo);

            UnityEngine.WWW response = base.ExecuteRequest("user/create", requestBody, "",true);

            return response;
        }

        /// <summary>
        /// Unlike the other requests, this body has no language entry.
        /// </summary>
        internal UnityEngine.WWW RequestGoogleCode(string deviceId, string game)
        {
            Hashtable requestBody = new Hashtable();
            requestBody.Add("deviceId", deviceId);
            requestBody.Add("game", game);

            UnityEngine.WWW response = base.ExecuteRequest("google/requestPlusAuth", requestBody,"",true);

            return response;
        }

        internal UnityEngine.WWW LoginGoogle(string deviceId)
        {
            Hashtable requestBody = new Hashtable();
            requestBody.Add("deviceId", deviceId);
            requestBody.Add("language", Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString()));

            UnityEngine.WWW response = base.ExecuteRequest("google/login", requestBody,"",true);

            return response;
        }

        /// <summary>
        /// Builds the local User and stores it with the update flag set to true; isAnonymous is
        /// cast to RegistrationStatus without a range check, so any int is accepted.
        /// </summary>
        internal User SaveUser(string id, string email, string password, int isAnonymous)
        {
            User user = new User
            {
                id = id,
                Email = email,
                Password = password,
                anonymous = (User.RegistrationStatus)isAnonymous,
                Language = Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString())
            };

            base.Save<User>(user, true);

            return user;

        }

        internal UnityEngine.WWW AcceptTerms(User user)
        {
            Hashtable requestBody = new Hashtable();
            // Confirmation is sent as a fixed 1; the user's id identifies the account.
            requestBody.Add("confirmed", 1);
            requestBody.Add("language", Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString()));
            requestBody.Add("id", user.id);

            UnityEngine.WWW response = base.ExecuteRequest("user/confirmTerms", requestBody,"",true);

            return response;
        }

        internal UnityEngine.WWW UpdateUser(User user, bool termsConfirmed)
        {
            Hashtable requestBody = new Hashtable();
            requestBody.Add("email", user.Email);
            requestBody.Add("password", user.Password);
            requestBody.Add("language", Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString()));
            requestBody.Add("id", user.id);
            requestBody.Add("termsConfirmed", Convert.ToInt32(termsConfirmed));

            UnityEngine.WWW response = base.ExecuteRequest("user/updateuser", requestBody,"",true);

            return response;
        }

        internal UnityEngine.WWW Login(string email, string password, bool skipsignup, string userIdFromSkip = "")
        {
            Hashtable requestBody = new Hashtable();
            requestBody.Add("email", email);
            requestBody.Add("password", password);
            requestBody.Add("language", Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString()));
            requestBody.Add("skip", Convert.ToInt32(skipsignup));
            // With the default argument, oldUserId is sent as an empty string.
            requestBody.Add("oldUserId", userIdFromSkip);

            UnityEngine.WWW response = base.ExecuteRequest("user/login", requestBody,"",true);

            return response;
        }

        internal UnityEngine.WWW SendResetPasswordEmail(string email)
        {

            ResetPasswordDTO data = new ResetPasswordDTO()
            {
                email = email,
                language = Constants.GetLanguage(UnityEngine.Application.systemLanguage.ToString())
            };


            // The body comes from a ResetPasswordDTO converted by helper.ToHashtable rather than a
            // Hashtable built by hand.
            UnityEngine.WWW response = base.ExecuteRequest("user/requestReset", helper.ToHashtable<ResetPasswordDTO>(data),"",true);

            return response;
        }

        ///<summary>Logoff - clears the existing users and players</summary>
        internal void ClearExistingUser()
        {

            // Drops all stored User objects and then blanks the id, so HasCurrentUser returns
            // false afterwards; player data is cleared last.
            DataLayer.DataContext.Instance.RemoveAllType<User>();
            UnityEngine.PlayerPrefs.SetString("syranex_userId", "");
            AManager<PlayerManager>.Instance.ClearExistingPlayers();
        }
    }
}
