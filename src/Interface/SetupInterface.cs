/*
 * Exposes the SDK's setup and download calls to a Unity game. Each public download method starts a
 * coroutine on this component. The coroutine checks its inputs and the connection, gets a WWW
 * request from SetupManager or SubscriptionManager, waits for it, and then reports only through
 * caller-supplied callbacks. Setup configures SetupManager, clears PlayerPrefs when that call
 * returns false, and then sets the log level. Session settings are kept after download: the
 * session rule goes to SubscriptionManager, and the cross-promotion values and video URLs go to
 * PlayerPrefs, which Setup may clear. Error bodies are decoded as JSON to look for a "message"
 * field, and double quotes in raw text and errors become single quotes before they are logged or
 * passed on.
 */
using Syranex.Core;
using Syranex.Core.JsonTools;
using static Syranex.Core.Subject;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Syranex.Sdk.Interface
{
    /// <summary>
    /// StartCoroutine runs each coroutine up to its first yield at once. So input and connection
    /// failures invoke their callbacks before the public method returns, while request results
    /// arrive on a later frame.
    /// </summary>
    public class SetupInterface : MonoInterface<SetupInterface>
    {
        // Use this for initialization
        void Start()
        {
            // Unity calls Start once, before this component's first Update; the startup work is
            // only forwarded to the SetupManager singleton.
            SetupManager.Instance.Start();
        }

        /// <summary>
        /// First method to call before anything else!
        /// </summary>
        /// <param name="testServer">if testServer=false, will connect to live server</param>
        /// <param name="localHost">if localHost=false, and testServer=true, will connect to remote server instead of local host at port 8080</param>
        /// <param name="dbPath">local path to place the database. Examples: Application.persistentDataPath or Application.temporaryCachePath based on if data is kept between sessions or not</param>
        /// <param name="skidosgamename">for syranex, the game name (no spaces or special chars, for internal production account) </param>
        /// <param name="skidosaccount">for syranex, the account for access to the internal production api</param>
        /// <param name="skidospassword">password for syranex, access to internal production api</param>
        /// <param name="skidosloglevel">Log level for debugging. None for no logs, Info for just vital ones, Debug for all logs</param>
        public void Setup(bool testServer, bool localHost, string dbPath, string skidosgamename, string skidosaccount,
            string skidospassword, string skidosloglevel)
        {
            // SetupManager.Setup receives the server flags, database path and account data, but
            // not the log level, which is applied afterwards.
            bool starting = SetupManager.Instance.Setup(testServer, localHost, dbPath, skidosgamename, skidosaccount, skidospassword);
            if (!starting)
            {
                // A false result from SetupManager.Setup clears every PlayerPrefs key, including
                // the cross-promotion values and video URLs that DownloadSessionSettingsCoroutine
                // stores.
                PlayerPrefs.DeleteAll();
            }
            // The log level is applied on both paths, after SetupManager.Setup has run.
            SyranexLog.SetLogLevel(skidosloglevel);
        }

        // Question templates successfully download and save to db:
        public bool AreQuestionTemplatesSaved()
        {
            // Static check on SetupManager; ResetQuestionTemplatesSaved resets it through
            // ResetDatabaseSaved.
            return SetupManager.IsDatabaseSaved();
        }

        // GetSubTopics from a url, then save to database.
        public IEnumerator DownloadSubtopics(SubjectType subjectType, int grade, Action<string> OnInfo,
            Action<string, object> OnError, Action OnFinishedDownloadingAndSavingSubtopics)
        {
            // The manager's coroutine is started on this component and is given this component and
            // the CheckConnection delegate. Yielding the returned Coroutine makes this enumerator
            // finish only when the manager's coroutine does.
            yield return StartCoroutine(
                SetupManager.Instance.DownloadSubtopics(this, subjectType, grade, CheckConnection, OnInfo, OnError,
                    OnFinishedDownloadingAndSavingSubtopics));

        }

        public void ResetQuestionTemplatesSaved()
        {
            // Static call paired with the IsDatabaseSaved check used by AreQuestionTemplatesSaved.
            SetupManager.ResetDatabaseSaved();
        }



        // Download Assetbundle
        public enum AssetBundleType
        {
            /// <summary>
            /// Each member maps to a lowercase event string in GetAssetbundleEventTypeString; a new
            /// member needs a matching case there or it reaches the default error branch.
            /// </summary>
            Subscription,
            SpriteSheets,
            Sounds,
            Crosspromotion
        }

        string GetAssetbundleEventTypeString(AssetBundleType assetBundleType)
        {
            // Example: AssetBundleType.SpriteSheets gives "spritesheets", which is sent to
            // SetupManager.DownloadAssetBundle as the event type.
            switch (assetBundleType)
            {
                case AssetBundleType.Subscription:
                    return "subscription";
                case AssetBundleType.SpriteSheets:
                    return "spritesheets";
                case AssetBundleType.Sounds:
                    return "sounds";
                case AssetBundleType.Crosspromotion:
                    return "crosspromotion";
                default:
                    // Values outside the four members are reported through SyranexError before the
                    // fallback return below.
                    SyranexError.ThrowSyranexError("GetEventTypeString failed", "eventType not found: " + assetBundleType, new System.Diagnostics.StackTrace(), true);
                    break;
            }
            return "";
        }

        public void DownloadAssetBundle(AssetBundleType assetBundleType, string playerId, string userId, string deviceId,
            string deviceModel, int timeZone, string langugage, string osVersion, string orientation, string gameName, int grade, Action<string> OnInfo,
            Action<string, Hashtable> OnError, Action<AssetBundle, AssetBundleType> OnFinishedDownloadingAssetBundle)
        {
            // Results come only through the three callbacks, and the coroutine runs on this
            // component.
            StartCoroutine(DownloadAssetBundleCoroutine(assetBundleType, playerId, userId, deviceId, deviceModel, timeZone,
                langugage, osVersion, orientation, gameName, grade, OnInfo,
                OnError, OnFinishedDownloadingAssetBundle));
        }

        public IEnumerator DownloadAssetBundleCoroutine(AssetBundleType assetBundleType, string playerId, string userId,
            string deviceId, string deviceModel, int timeZone, string langugage, string osVersion, string orientation, string gameName, int grade, Action<string> OnInfo,
            Action<string, Hashtable> OnError, Action<AssetBundle, AssetBundleType> OnFinishedDownloadingAssetBundle)
        {
            // This check runs before the connection test and the request, so an empty id costs no
            // network call; OnError receives an empty Hashtable here.
            if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(userId))
            {
                OnError("playerId or userId cannot be empty", new Hashtable());

                SyranexLog.write("playerId or userId cannot be null or empty", SyranexLogType.Warning);
                yield break;
            }

            // With no connection only OnInfo fires, so a caller waiting on OnError or
            // OnFinishedDownloadingAssetBundle hears nothing.
            if (!CheckConnection())
            {
                OnInfo("Please check your internet connection.");
                yield break;
            }

            // The bundle type is turned into its event string here and sent together with all the
            // player and device fields.
            WWW rawresult =
                SetupManager.Instance.DownloadAssetBundle(GetAssetbundleEventTypeString(assetBundleType), playerId, userId, deviceId,
                    deviceModel, timeZone, langugage, osVersion, orientation, gameName, grade);
            // hold till it's done:
            yield return rawresult;
            // The body is logged at Debug level for every response, before any error check.
            SyranexLog.write(assetBundleType + " " + rawresult.text, SyranexLogType.Debug);
            // Check for Errors
            if (!string.IsNullOrEmpty(rawresult.error))
            {
                SyranexLog.write(rawresult.error, SyranexLogType.Warning);

                // If the error body is not a JSON object, the decode gives null and the generic
                // branch below is taken.
                Hashtable dto = Json.JsonDecode(rawresult.text) as Hashtable;
                SyranexLog.write("Calling the download with null bundle", SyranexLogType.Debug);
                // On every error path the finish callback fires with a null bundle before OnError,
                // so a caller must accept null there and expect the error to follow.
                OnFinishedDownloadingAssetBundle(null, assetBundleType);
                // Example: a body of {"message":"limit"} skips this branch and passes "limit" to
                // OnError, while a missing or empty message takes this branch with the generic
                // text.
                if (dto == null || !dto.ContainsKey("message") || string.IsNullOrEmpty(dto["message"].ToString()))
                {
                    OnError("DownloadAssetBundleCoroutine, response error (" + assetBundleType + ").",
                        new Hashtable()
                        {
                            {"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"},
                            {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}
                        });

                    SyranexLog.write(
                        "DownloadAssetBundleCoroutine, response error (\"" + assetBundleType + "\"): " +
                        (rawresult.text != null ? rawresult.text.Replace('"', '\'') : "www.text is null") + " ;; " +
                        (rawresult.error != null ? rawresult.error.Replace('"', '\'') : "www.error is null")
                        , SyranexLogType.Warning);

                }
                else
                {
                    SyranexLog.write(
                        "Cannot download asset bundle (\"" + assetBundleType + "\"): " +
                        (dto != null && dto.ContainsKey("message") ? dto["message"].ToString() : "DownloadAssetBundleCoroutine, dto is null or does not contain message") +
                        " :: " + (rawresult.text != null ? rawresult.text.Replace('"', '\'') : "www.text is null") + " ;; " +
                        (rawresult.error != null ? rawresult.error.Replace('"', '\'') : "www.error is null")
                        , SyranexLogType.Warning);

                    // The server's message becomes the error text, and the Hashtable carries the
                    // raw text and error with quotes swapped as above.
                    OnError((dto != null && dto.ContainsKey("message") ? dto["message"].ToString() : "DownloadAssetBundleCoroutine (\"" + assetBundleType + "\"), dto is null or does not contain message"),
                        new Hashtable()
                        {
                            {"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"},
                            {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}
                        });
                }

                yield break;
            }

            OnFinishedDownloadingAssetBundle(rawresult.assetBundle, assetBundleType);
        }


        public void DownloadSessionSettings(string game, string platform, string userId, string language, string ruleId, string day, Action<string> OnInfo,
            Action<string, Hashtable> OnError, Action<SessionRule> OnFinishedDownloadingSessionSettings, Action<Hashtable> OnCrossPromotionSettingsReceived)
        {
            // Same pattern as DownloadAssetBundle, with an extra callback for cross-promotion
            // settings.
            StartCoroutine(DownloadSessionSettingsCoroutine(game, platform, userId, language, ruleId, day, OnInfo, OnError, OnFinishedDownloadingSessionSettings, OnCrossPromotionSettingsReceived));
        }

        internal IEnumerator DownloadSessionSettingsCoroutine(string game, string platform, string userId, string language, string ruleId, string day, Action<string> OnInfo,
            Action<string, Hashtable> OnError, Action<SessionRule> OnFinishedDownloadingSessionSettings, Action<Hashtable> OnCrossPromotionSettingsReceived)
        {
            if (string.IsNullOrEmpty(userId))
            {
                // Unlike the asset bundle path, this throws instead of calling OnError. Because it
                // sits inside an iterator, it is raised when the coroutine body first runs, which
                // StartCoroutine does at once.
                throw new Exception("userId cannot be null or empty");
            }

            if (!CheckConnection())
            {
                OnInfo("Please check your internet connection.");
                yield break;
            }

            SyranexLog.write("GetSessionRuleCoroutine called In setupInterface ; userId = " + userId, SyranexLogType.Debug);
            // This request comes from SubscriptionManager, while the other downloads in this class
            // use SetupManager.
            WWW rawresult = SubscriptionManager.Instance.GetSessionSettings(game, platform, userId, language, ruleId, day);
            // hold till it's done:
            yield return rawresult;
            SyranexLog.write(rawresult.text, SyranexLogType.Debug);

            // Check for Errors
            if (!string.IsNullOrEmpty(rawresult.error))
            {
                SyranexLog.write(rawresult.error, SyranexLogType.Warning);

                Hashtable dto = Json.JsonDecode(rawresult.text) as Hashtable;
                // When the body carries no usable message, OnError fires only if the connection
                // still checks as up; a lost connection is reported through OnInfo.
                if (dto == null || !dto.ContainsKey("message") || string.IsNullOrEmpty(dto["message"].ToString()))
                {
                    if (CheckConnection())
                    {
                        OnError("GetSessionRuleCoroutine, response error.",
                        new Hashtable()
                        {
                            {"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"},
                            {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}
                        });
                    }
                    else
                    {
                        OnInfo("Please check your internet connection.");
                    }
                }
                else
                {
                    if (dto.ContainsKey("message"))
                    {
                        // A usable server message is reported through OnInfo, not OnError.
                        OnInfo(dto["message"].ToString());
                    }
                    else
                    {
                        OnError("GetSessionRuleCoroutine, userId: " + userId,
                        new Hashtable()
                        {
                            {"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"},
                            {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}
                        });
                    }
                }

                yield break;
            }
            //      last save time not needed, just save session rule

            Hashtable response = Json.JsonDecode(rawresult.text) as Hashtable;

            // The success body is read as an object with sessionSettings, crosspromotionSettings
            // and urls entries; the last two are null-checked below.
            var sessionSettings = response["sessionSettings"] as Hashtable;
            var crosspromotionSettings = response["crosspromotionSettings"] as Hashtable;
            var urls = response["urls"] as Hashtable;


            // Example: {"duration":30,"maxSessionTime":600,"playButtonTap":true,"ruleId":"r1"}
            // gives Duration 30, MaxSessionTime 600, PlayButton true and id "r1", using Convert so
            // any numeric JSON type works.
            SessionRule thisSessionRule = new SessionRule()
            {
                Duration = Convert.ToInt32(sessionSettings["duration"]),
                MaxSessionTime = Convert.ToInt32(sessionSettings["maxSessionTime"]),
                PlayButton = Convert.ToBoolean(sessionSettings["playButtonTap"]),
                id = sessionSettings["ruleId"].ToString()
            };

            // The rule is saved before the cross-promotion values and URLs are written and before
            // the finish callback.
            SubscriptionManager.Instance.Save(thisSessionRule, true);

            if (crosspromotionSettings != null)
            {
                // The flag is stored as 1 or 0 because PlayerPrefs has no boolean type.
                if ((bool)crosspromotionSettings["active"] == true)
                {
                    PlayerPrefs.SetInt("crossPromotionActive", 1);
                }
                else
                {
                    PlayerPrefs.SetInt("crossPromotionActive", 0);
                }
                PlayerPrefs.SetString("crossPromotionLink",
                    crosspromotionSettings["link"].ToString());
                // Counts go through ToString and int.Parse to become ints; for example,
                // maxTimesInDay 3 stores crossPromotionDisplayLimit 3 and afterAppSessionsCount 5
                // stores crossPromotionSessionInterval 5.
                PlayerPrefs.SetInt("crossPromotionDisplayLimit",
                    int.Parse(crosspromotionSettings["maxTimesInDay"].ToString()));
                PlayerPrefs.SetInt("crossPromotionSessionInterval",
                    int.Parse(crosspromotionSettings["afterAppSessionsCount"].ToString()));

                SyranexLog.write("Adding CPromo Settings", SyranexLogType.Debug);
                // The callback gets the raw Hashtable after its values are set in PlayerPrefs, but
                // before PlayerPrefs.Save runs.
                OnCrossPromotionSettingsReceived(crosspromotionSettings);
            }

            if (urls != null)
            {
                // Both URL entries are read and stored under PlayerPrefs keys with the syranex_
                // prefix.
                string dailyLimitVideoUrl = urls["dailyLimitVideoURL"].ToString();
                string subscriptionVideoUrl = urls["subscriptionVideoURL"].ToString();
                PlayerPrefs.SetString("syranex_DailyLimitVideoUrl", dailyLimitVideoUrl);
                PlayerPrefs.SetString("syranex_SubscriptionVideoUrl", subscriptionVideoUrl);
            }
            else
            {
                // A missing urls object is only logged, so any URLs stored earlier stay in
                // PlayerPrefs.
                Debug.LogError("no url field in settings");
            }
            // All PlayerPrefs changes are written to disk before the caller receives the session
            // rule.
            PlayerPrefs.Save();
            OnFinishedDownloadingSessionSettings(thisSessionRule);
        }

        public void GetScreenData(string gameId, bool homeScreen, Action<string> callback, Action<string> onError)
        {
            // Fire-and-forget start; the callback receives the response text as it arrives.
            StartCoroutine(GetData(gameId, homeScreen, callback, onError));
        }

        internal IEnumerator GetData(string gameId, bool isHomeScreen, Action<string> callback, Action<string> onError)
        {
            // onError is null-checked on every path and callback is not, so callers may leave out
            // only the error handler.
            if (string.IsNullOrEmpty(gameId))
            {
                if (onError != null)
                {
                    onError("Game id cannot be null");
                }
                SyranexLog.write("playerId or userId cannot be null or empty", SyranexLogType.Warning);
                yield break;
            }

            if (!CheckConnection())
            {
                if (onError != null)
                {
                    onError("Please check your internet connection.");
                }
                yield break;
            }

            // isHomeScreen is passed to SetupManager unchanged.
            WWW rawresult = SetupManager.Instance.GetScreenData(gameId, isHomeScreen);
            // hold till it's done:
            yield return rawresult;

            if (string.IsNullOrEmpty(rawresult.error))
            {
                // The text is handed over unparsed; the caller decodes it.
                callback(rawresult.text);
            }
            else if (onError != null)
            {
                onError(rawresult.error);
            }
        }

        public void GetConnectivity(Action<bool> callback)
        {
            StartCoroutine(CheckConnectivity(callback));
        }

        internal IEnumerator CheckConnectivity(Action<bool> callback)
        {
            // Connectivity is judged by this one request: any request error, whatever its cause,
            // gives false, and the body is ignored.
            WWW rawresult = SetupManager.Instance.CheckConnectivity();

            yield return rawresult;
            if (string.IsNullOrEmpty(rawresult.error))
            {
                callback(true);
            }
            else
            {
                callback(false);
            }
        }


        public void GetDeviceEmail(string deviceId, Action<string> callback)
        {
            // Fire-and-forget start; the result arrives only through the callback.
            StartCoroutine(DeviceEmail(deviceId, callback));
        }

        internal IEnumerator DeviceEmail(string deviceId, Action<string> callback)
        {
            WWW rawresult = SetupManager.Instance.DeviceEmail(deviceId);

            yield return rawresult;
            // On error the callback gets null.
            if (string.IsNullOrEmpty(rawresult.error))
            {
                // On success the callback gets the raw response text, unparsed.
                callback(rawresult.text);
            }
            else
            {
                callback(null);
            }
        }

    }
}
