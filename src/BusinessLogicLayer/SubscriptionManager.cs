/*
 * Builds request payloads for the subscription, account-confirmation and session endpoints, and
 * passes each one to ExecuteRequest. Each method returns the resulting WWW object so the caller
 * can wait on the response. Each method fills a fresh Hashtable with the field names its endpoint
 * expects. Some methods read the stored user id from PlayerPrefs, while others take it as a
 * parameter. GetAssignedRule is the only method that reads locally, taking the first SessionRule
 * from DataContext instead of calling the network.
 */
using System.Collections;
using System.Text;

using Syranex.Core;
using Syranex.Sdk.DataLayer;
using Syranex.Sdk.Util;

using UnityEngine;
using Syranex.Core.JsonTools;

namespace Syranex.Sdk.BusinessLogicLayer
{
    public class SubscriptionManager : AManager<SubscriptionManager>
    {
        public SubscriptionManager() { }

        /// <summary>
        /// Only the Payload field of the decoded receipt is sent. The receipt must decode to a JSON
        /// object: if the cast fails, receiptTable is null and the Payload lookup below throws.
        /// </summary>
        internal WWW SendReceipt(string receipt, string productId, string assetbundleId, string bundleId)
        {
            Debug.Log("Subscription manager SendReceipt");

            Hashtable receiptTable = Json.JsonDecode(receipt) as Hashtable;
            Hashtable data = new Hashtable();

            // GetString returns an empty string when "syranex_userId" was never saved, so requests
            // before sign-in carry an empty userId.
            data.Add("userId", PlayerPrefs.GetString("syranex_userId"));
            data.Add("mobileVersion", SystemInfo.operatingSystem);
            // Hashtable's indexer returns null for a missing key, so a receipt without Payload is
            // still sent, with a null receipt value.
            data.Add("receipt", receiptTable["Payload"] );
            data.Add("productId", productId);
            data.Add("bundleId", bundleId);
            data.Add("assetBundleId", assetbundleId);
            // The enum name of the system language, such as English, goes through
            // Constants.GetLanguage before it is sent.
            data.Add("language", Constants.GetLanguage(Application.systemLanguage.ToString()));

            WWW www = ExecuteRequest<Hashtable>("subscription", data, "", true);
            Debug.Log("Executing request");
            return www;
        }

        /// <summary>
        /// Like SendReceipt and CheckDailyLimit, this reads the user id from PlayerPrefs and sends
        /// the caller's deviceId with it.
        /// </summary>
        internal WWW CheckSubscription(string productId, string deviceId, string bundleId)
        {
            Hashtable data = new Hashtable();

            data.Add("userId", PlayerPrefs.GetString("syranex_userId"));
            data.Add("productId", productId);
            data.Add("deviceId", deviceId);
            data.Add("bundleId", bundleId);
            
            WWW www = ExecuteRequest<Hashtable>("subscription/checkSubscription", data, "", true);
            return www;
        }

        internal WWW CheckDailyLimit()
        {
            Hashtable data = new Hashtable();

            data.Add("userId", PlayerPrefs.GetString("syranex_userId"));
            
            WWW www = ExecuteRequest<Hashtable>("subscription/checkFreePlays", data, "", true);
            return www;
        }

        internal SessionRule GetAssignedRule()
        {
            // Indexing [0] takes the first stored SessionRule, so at least one rule must be stored
            // before this call.
            SessionRule rule = DataContext.Instance.Get<SessionRule>(null, 0, null)[0];
            return rule;
        }

        internal WWW VerifyCode(string code, string email)
        {
            Hashtable data = new Hashtable();

            data.Add("code", code);
            data.Add("email", email);

            WWW www = ExecuteRequest<Hashtable>("user/confirmAccount", data, "", true);
            return www;
        }

        /// <summary>
        /// The osVersion argument is sent under the platform key, while SessionDone and
        /// MaxSessionReached fill that key from SystemInfo.operatingSystem.
        /// </summary>
        internal WWW GetSessionRule(string userId, string osVersion, int day)
        {
            Hashtable data = new Hashtable();

            data.Add("userId", userId);
            data.Add("platform", osVersion);
            data.Add("day", day);

            WWW www = ExecuteRequest<Hashtable>("subscription/getSessionRule", data, "", true);
            return www;
        }

        /// <summary>
        /// Here day travels as a string, whereas GetSessionRule sends it as an int.
        /// </summary>
        internal WWW GetSessionSettings(string game, string platform, string userID, string language, string ruleId, string day)
        {
            Hashtable data = new Hashtable();

            data.Add("game", game);
            data.Add("platform", platform);
            data.Add("userId", userID);
            data.Add("language", language);
            data.Add("ruleId", ruleId);
            data.Add("day", day);

            WWW www = ExecuteRequest<Hashtable>("settings/get", data, "", true);
            return www;
        }

        internal WWW SessionDone(string userId, int duration)
        {
            Hashtable data = new Hashtable();

            data.Add("userId", userId);
            data.Add("platform", SystemInfo.operatingSystem);
            data.Add("duration", duration);

            WWW www = ExecuteRequest<Hashtable>("subscription/sessionDone", data, "", true);
            return www;
        }

        internal WWW MaxSessionReached(string userId, string ruleId)
        {
            Hashtable data = new Hashtable();

            data.Add("userId", userId);
            data.Add("ruleId", ruleId);
            data.Add("platform", SystemInfo.operatingSystem);

            WWW www = ExecuteRequest<Hashtable>("subscription/maxSessionReached", data, "", true);
            return www;
        }
    }
}
