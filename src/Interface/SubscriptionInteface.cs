/*
 * Coroutines that send subscription and session requests to a remote service and turn the JSON
 * replies into callbacks and stored values. Each coroutine checks connectivity first, gets a WWW
 * request from the SubscriptionManager singleton, waits for it, and decodes its text into a
 * Hashtable. The result goes to OnInfo, OnError or the success callback. Purchase status and
 * daily-limit values are shared through PlayerPrefs keys. SessionMaxDurationReached sends the id
 * of the rule returned by GetAssignedRule, and DownloadSessionRule is the method here that stores
 * a rule through SubscriptionManager.Save.
 */
using UnityEngine;
using System.Collections;
using Syranex.Core;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.Util;
using System;
using System.Collections.Generic;
using Syranex.Core.JsonTools;

namespace Syranex.Sdk.Interface
{
/// <summary>
/// Every request method here reports failures through callbacks rather than return values. The
/// public void wrappers start their coroutines through the base class, so callers need not run
/// StartCoroutine themselves.
/// </summary>
public class SubscriptionInteface : MonoInterface<SubscriptionInteface>
{
    public SubscriptionInteface()
    {
    }

    /// <summary>
    /// The caller must start this with StartCoroutine. On success it writes the purchase state to
    /// PlayerPrefs before OnReceiptSuccess runs, so that callback can read the updated value.
    /// </summary>
    public IEnumerator SendReceipt(string receipt, string productId, string assetbundleId, string bundleId, Action<string> OnInfo, Action<string, Hashtable> OnError, Action OnReceiptSuccess)
    {
        // When offline, only OnInfo runs, and neither OnError nor OnReceiptSuccess is called.
        if (CheckConnection() == false)
        {
            OnInfo("Please check your internet connection.");
            yield break;
        }

        Debug.Log("creating www");
        // The request is built by SubscriptionManager from all four arguments, and this method
        // only waits on it and reads the response.
        WWW www = Syranex.Sdk.BusinessLogicLayer.SubscriptionManager.Instance.SendReceipt(receipt, productId, assetbundleId, bundleId);

        // Yielding the WWW suspends the coroutine until the download finishes, so the isDone check
        // below is expected to pass.
        yield return (www);
        // The extra frame wait delays the handling of the response by one more frame after the
        // download finishes.
        yield return new WaitForEndOfFrame();
        Debug.Log("completed www");
        if (www.isDone)
        {
            Debug.Log("www is done");
            yield return new WaitForEndOfFrame();
            // The cast yields null when the body is not a JSON object, and the message checks
            // below handle that case.
            Hashtable jsonResult = Json.JsonDecode(www.text) as Hashtable;

            if (www.text.Contains("21007"))
            {
                www.Dispose();

                jsonResult["hasSubscription"] = true;
                jsonResult["hasProduct"] = false;
                // In this branch the purchase key is set to "product" without reading any flag
                // from the response, and it is saved before the success callback runs.
                PlayerPrefs.SetString("syranex_Purchased", "product");
                PlayerPrefs.Save();
                OnReceiptSuccess();

                yield break;
            }
            else if (string.IsNullOrEmpty(www.error) == false)
            {
                Debug.Log("www error= " + www.error);
                // The condition short-circuits, so the response error details go to OnError when
                // the body is not JSON, has no message key, or has an empty message. Otherwise the
                // server's message goes to OnInfo.
                if (jsonResult == null || !jsonResult.ContainsKey("message") || string.IsNullOrEmpty(jsonResult["message"].ToString()))
                {
                    // Double quotes in the raw text and error are turned into single quotes before
                    // they are placed in the details table.
                    OnError("SendReceipt, response error.", new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                }
                else if (jsonResult.ContainsKey("message"))
                {
                    // This is reached only when the body decoded and holds a non-empty message.
                    OnInfo(jsonResult["message"].ToString());
                }
                else
                {
                    Debug.Log("Error in verifying receipt");
                    OnError("SendReceipt, productId: " + productId,
                                                    new Hashtable()
                                {
                                { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                                { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                                });
                }
            }
            else
            {
                Debug.Log("No error" + www.text);

                // bool.Parse accepts only "True" or "False" (in any case), so a flag sent as 1 or
                // "yes" throws FormatException. The ToString of a decoded boolean true gives
                // "True", which parses.
                if (jsonResult.ContainsKey("hasSubscription"))
                {
                    Debug.Log("hasSubscription");
                    if (jsonResult["hasSubscription"] != null)
                    {
                        Debug.Log("hasSubscription" + bool.Parse(jsonResult["hasSubscription"].ToString()));
                        if (bool.Parse(jsonResult["hasSubscription"].ToString()))
                        {
                            SyranexLog.write("hasSubscription=true", SyranexLogType.Debug);
                            PlayerPrefs.SetString("syranex_Purchased", "Subscription");
                        }
                    }
                }

                // This check runs after the subscription check and can overwrite its value. For
                // example, if both flags are true, the stored value ends as "product". If neither
                // flag is true, the key keeps whatever value it had before.
                if (jsonResult.ContainsKey("hasProduct"))
                {
                    Debug.Log("hasProduct");
                    if (jsonResult["hasProduct"] != null)
                    {
                        Debug.Log("hasProduct" + bool.Parse(jsonResult["hasProduct"].ToString()));
                        if (bool.Parse(jsonResult["hasProduct"].ToString()))
                        {
                            SyranexLog.write("hasProduct=true", SyranexLogType.Debug);
                            PlayerPrefs.SetString("syranex_Purchased", "product");
                        }
                    }
                }

                // One Save persists whichever of the two values above was written.
                PlayerPrefs.Save();

                // Unlike the 21007 branch, this path checks the callback for null before calling
                // it.
                if (OnReceiptSuccess != null)
                {
                    OnReceiptSuccess();
                }
                this.StopCoroutine("SendReceipt");
            }
        }
    }

    /// <summary>
    /// The stored purchase state is recomputed from the reply. A true hasSubscription wins over
    /// hasProduct, and if neither is true the state is cleared to an empty string.
    /// </summary>
    public IEnumerator GetSubscriptionInfo(string productId, string deviceId, string bundleId, Action<string> OnInfo, Action<string, Hashtable> OnError, Action OnSubscriptionInfoSuccess)
    {
        if (CheckConnection() == false)
        {
            OnInfo("Please check your internet connection.");
            yield break;
        }
        else
        {
            // The request is built from the product, device and bundle ids by SubscriptionManager,
            // and this coroutine only waits for it.
            WWW www = SubscriptionManager.Instance.CheckSubscription(productId, deviceId, bundleId);
            yield return www;
            if (www.isDone)
            {
                SyranexLog.write(www.text, SyranexLogType.Debug);
                // The body is logged and decoded before the error check, so the error branch can
                // look for a server message.
                Hashtable jsonResult = Json.JsonDecode(www.text) as Hashtable;

                // The failure handling follows the same pattern as SendReceipt: OnError gets the
                // quote-replaced raw details unless a non-empty message exists, in which case
                // OnInfo gets that message.
                if (string.IsNullOrEmpty(www.error) == false)
                {
                    SyranexLog.write(www.error, SyranexLogType.Warning);
                    if (jsonResult == null || !jsonResult.ContainsKey("message") || string.IsNullOrEmpty(jsonResult["message"].ToString()))
                    {
                        OnError("GetSubscriptionInfo, response error.",
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rawresult.error is null" }
                            });
                    }
                    else if (jsonResult.ContainsKey("message"))
                    {
                        OnInfo(jsonResult["message"].ToString());
                    }
                    else
                    {
                        OnError("GetSubscriptionInfo, productId: " + productId,
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                }
                else
                {
                    // Indexing a Hashtable with a missing key returns null, so an absent flag
                    // counts as false instead of throwing.
                    if (jsonResult["hasSubscription"] != null && bool.Parse(jsonResult["hasSubscription"].ToString()) == true)
                    {
                        SyranexLog.write("HasSubscription=true", SyranexLogType.Debug);
                        PlayerPrefs.SetString("syranex_Purchased", "Subscription");
                        PlayerPrefs.Save();
                    }
                    else if (jsonResult["hasProduct"] != null && bool.Parse(jsonResult["hasProduct"].ToString()) == true)
                    {
                        // This is reached only when hasSubscription is absent or false, and here
                        // the value stored is "Product" with a capital P.
                        SyranexLog.write("HasProduct=true", SyranexLogType.Debug);
                        PlayerPrefs.SetString("syranex_Purchased", "Product");
                        PlayerPrefs.Save();
                    }
                    else
                    {
                        // An empty string marks that neither flag was true, so an earlier purchase
                        // state does not remain.
                        PlayerPrefs.SetString("syranex_Purchased", "");
                        PlayerPrefs.Save();
                    }

                    // This runs after every successful reply, including the case where the state
                    // was cleared.
                    OnSubscriptionInfoSuccess();
                }
            }
        } // End else CheckConnection is true		
    }

    /// <summary>
    /// This coroutine fetches today's limit values and copies them into four integer PlayerPrefs
    /// keys. It has no success callback, so callers can only observe the result through those keys.
    /// </summary>
    public IEnumerator CheckDailyLimit(Action<string> OnInfo, Action<string, Hashtable> OnError)
    {
        if (CheckConnection() == false)
        {
            OnInfo("Please check your internet connection.");
            yield break;
        }
        else
        {
            // The request takes no arguments here, and SubscriptionManager supplies whatever it
            // needs to build it.
            WWW www = SubscriptionManager.Instance.CheckDailyLimit();
            yield return www;
            if (www.isDone)
            {
                SyranexLog.write(www.text, SyranexLogType.Debug);
                Hashtable jsonResult = Json.JsonDecode(www.text) as Hashtable;

                if (string.IsNullOrEmpty(www.error) == false)
                {
                    SyranexLog.write(www.error, SyranexLogType.Warning);
                    if (jsonResult == null || !jsonResult.ContainsKey("message") || string.IsNullOrEmpty(jsonResult["message"].ToString()))
                    {
                        OnError("CkeckDailyLimit, response error.",
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rawresult.error is null" }
                            });
                    }
                    else if (jsonResult.ContainsKey("message"))
                    {
                        OnInfo(jsonResult["message"].ToString());
                    }
                    else
                    {
                        OnError("CkeckDailyLimit",
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                }
                else
                {
                    // A missing "today" entry goes to the default branch below, but a "today"
                    // value that is not a JSON object leaves all four keys unchanged.
                    if (jsonResult["today"] != null)
                    {
                        // The keys "1", "2" and "3" are read as strings because decoded JSON
                        // object keys are strings. Each one is optional and only updates its own
                        // preference.
                        var jtoday = jsonResult["today"] as Hashtable;
                        if (jtoday != null)
                        {
                            if (jtoday.ContainsKey("1"))
                            {
                                // Convert.ToInt16 accepts decoded numbers or numeric strings and
                                // throws OverflowException outside -32768 to 32767. For example, a
                                // value of 1 becomes 1 before it is widened to int for SetInt.
                                var l1= Convert.ToInt16(jtoday["1"]);
                                PlayerPrefs.SetInt("syranex_lastquestionDateBeforeToday",l1);

                            }
                            if (jtoday.ContainsKey("2"))
                            {
                                var l2 = Convert.ToInt16(jtoday["2"]);
                                PlayerPrefs.SetInt("syranex_SessionLimitReached", l2);
                            }
                            if (jtoday.ContainsKey("3"))
                            {
                                var l3 = Convert.ToInt16(jtoday["3"]);
                                PlayerPrefs.SetInt("syranex_MaxSessionDurationReached", l3);
                            }
                            //RemainingMins
                            if (jtoday.ContainsKey("remainingMins"))
                            {
                                // A remainingMins value of 45 is stored as 45. The Int16
                                // conversion caps the accepted range at 32767 minutes.
                                PlayerPrefs.SetInt("syranex_remainingMinutes", (int)Convert.ToInt16(jtoday["remainingMins"]));
                            }

                            PlayerPrefs.Save();
                        }
                    }
                    else
                    {
                        //Initialize
                        PlayerPrefs.SetInt("syranex_lastquestionDateBeforeToday", 1);
                        // The three flags default to 1 and the remaining minutes default to 0, and
                        // this branch does not call PlayerPrefs.Save.
                        PlayerPrefs.SetInt("syranex_SessionLimitReached", 1);
                        PlayerPrefs.SetInt("syranex_MaxSessionDurationReached", 1);
                        PlayerPrefs.SetInt("syranex_remainingMinutes", 0);
                    }
                }
            }
        } // End else CheckConnection is true		
    }

    /// <summary>
    /// Returns right away, and the outcome arrives later through the callbacks or through the rule
    /// saved by SubscriptionManager.
    /// </summary>
    public void DownloadSessionRule(string userId, string osVersion, int day, Action<string> OnInfo, Action<string, Hashtable> OnError)
    {
        base.StartCoroutine(DownloadSessionRuleCoroutine(userId, osVersion, day, OnInfo, OnError));
    }
    /// <summary>
    /// Because this is an iterator, the userId check and the osVersion default run only when the
    /// coroutine takes its first step, not when the method is called.
    /// </summary>
    internal IEnumerator DownloadSessionRuleCoroutine(string userId, string osVersion, int day, Action<string> OnInfo, Action<string, Hashtable> OnError)
    {
        if (string.IsNullOrEmpty(userId))
        {
            throw new Exception("userId cannot be null or empty");
        }
        if (string.IsNullOrEmpty(osVersion))
        {
            // An empty osVersion is replaced so the request always carries a value, and a warning
            // is logged instead of failing.
            osVersion = "UNKNOWN";
            SyranexLog.write("Device osVersion unknown", SyranexLogType.Warning);
        }
        if (CheckConnection() == false)
        {
            OnInfo("Please check your internet connection.");
            yield break;
        }
        else
        {
            SyranexLog.write("GetSessionRuleCoroutine called; userId = " + userId + " osVersion = " + osVersion, SyranexLogType.Debug);
            // The day argument is passed through unchanged to SubscriptionManager, along with the
            // user id and OS version.
            WWW www = SubscriptionManager.Instance.GetSessionRule(userId, osVersion, day);
            yield return www;
            if (www.isDone)
            {
                SyranexLog.write(www.text, SyranexLogType.Debug);
                Hashtable jsonResult = Json.JsonDecode(www.text) as Hashtable;

                if (string.IsNullOrEmpty(www.error) == false)
                {
                    SyranexLog.write(www.error, SyranexLogType.Warning);
                    if (jsonResult == null || !jsonResult.ContainsKey("message") || string.IsNullOrEmpty(jsonResult["message"].ToString()))
                    {
                        OnError("GetSessionRuleCoroutine, response error.",
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                    else if (jsonResult.ContainsKey("message"))
                    {
                        OnInfo(jsonResult["message"].ToString());
                    }
                    else
                    {
                        OnError("GetSessionRuleCoroutine, userId: " + userId + ", osVersion: " + osVersion,
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                }
                else
                {
                    // Convert.ToInt32 and Convert.ToBoolean return 0 and false for a missing key,
                    // so absent duration fields give defaults. The ruleId, however, must be
                    // present because ToString is called on it. A duration of "30" becomes 30.
                    SessionRule loadedSessionRule = new SessionRule()
                    {
                        Duration = Convert.ToInt32(jsonResult["duration"]),
                        MaxSessionTime = Convert.ToInt32(jsonResult["maxSessionTime"]),
                        PlayButton = Convert.ToBoolean(jsonResult["playButtonTap"]),
                        id = jsonResult["ruleId"].ToString()
                    };
                    // The rule is handed to SubscriptionManager, which GetSessionRule and
                    // SessionMaxDurationReached later query through GetAssignedRule.
                    SubscriptionManager.Instance.Save<SessionRule>(loadedSessionRule, true);
                }
            }
        } // End else CheckConnection is true		
    }

    /// <summary>
    /// The session rule that was assigned to the current user
    /// </summary>
    /// <returns></returns>
    public SessionRule GetSessionRule()
    {
        // This reads from SubscriptionManager, not from the network, so it returns immediately.
        var sess = SubscriptionManager.Instance.GetAssignedRule();
        return sess;
    }

    /// <summary>
    /// Returns right away, and the result arrives through one of the three callbacks.
    /// </summary>
    public void SessionMaxDurationReached(string userId, Action<string> OnInfo, Action<string, Hashtable> OnError, Action OnSessionMaxDurationReachedSuccess)
    {
        base.StartCoroutine(SessionMaxDurationReachedCoroutine(userId, OnInfo, OnError, OnSessionMaxDurationReachedSuccess));
    }
    /// <summary>
    /// The userId check runs on the coroutine's first step, and an empty id throws there before any
    /// request is made.
    /// </summary>
    internal IEnumerator SessionMaxDurationReachedCoroutine(string userId, Action<string> OnInfo, Action<string, Hashtable> OnError, Action OnSessionMaxDurationReachedSuccess)
    {
        if (string.IsNullOrEmpty(userId))
        {
            throw new Exception("userId cannot be null or empty");
        }
        if (CheckConnection() == false)
        {
            OnInfo("Please check your internet connection.");
            yield break;
        }
        else
        {
            SyranexLog.write("SessionMaxDurationReachedCoroutine called; userId = " + userId, SyranexLogType.Debug);
            // The rule id sent with the request comes from GetAssignedRule, so the value reported
            // depends on what SubscriptionManager holds when this step runs.
            SessionRule sessionRule = SubscriptionManager.Instance.GetAssignedRule();
            WWW www = SubscriptionManager.Instance.MaxSessionReached(userId, sessionRule.id);
            yield return www;

            if (www.isDone)
            {
                SyranexLog.write(www.text, SyranexLogType.Debug);


                if (string.IsNullOrEmpty(www.error) == false)
                {
                    SyranexLog.write(www.error, SyranexLogType.Warning);
                    // The body is decoded only on failure, because the success path needs nothing
                    // from the reply.
                    Hashtable jsonResult = Json.JsonDecode(www.text) as Hashtable;
                    if (jsonResult == null || !jsonResult.ContainsKey("message") || string.IsNullOrEmpty(jsonResult["message"].ToString()))
                    {
                        OnError("GetSessionRuleCoroutine, response error.",
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                    else if (jsonResult.ContainsKey("message"))
                    {
                        OnInfo(jsonResult["message"].ToString());
                    }
                    else
                    {
                        OnError("SessionMaxDurationReachedCoroutine, userId: " + userId,
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                }
                else
                {
                    // Success here means only that the request reported no error, since the reply
                    // body is logged but not inspected.
                    OnSessionMaxDurationReachedSuccess();
                }
            }
        } // End else CheckConnection is true	
    }

    /// <summary>
    /// Returns right away, and the outcome arrives through OnInfo, OnError or OnSessionDoneSuccess.
    /// </summary>
    public void SessionDone(string userId, int duration, Action<string> OnInfo, Action<string, Hashtable> OnError, Action OnSessionDoneSuccess)
    {
        base.StartCoroutine(SessionDoneCoroutine(userId, duration, OnInfo, OnError, OnSessionDoneSuccess));
    }
    
    /// <summary>
    /// The user id and duration are sent as given. The duration is not checked, so zero or negative
    /// values go to the server unchanged.
    /// </summary>
    internal IEnumerator SessionDoneCoroutine(string userId, int duration, Action<string> OnInfo, Action<string, Hashtable> OnError, Action OnSessionDoneSuccess)
    {
        if (string.IsNullOrEmpty(userId))
        {
            throw new Exception("userId cannot be null or empty");
        }
        if (CheckConnection() == false)
        {
            OnInfo("Please check your internet connection.");
            yield break;
        }
        else
        {
            SyranexLog.write("SessionDoneCoroutine called; userId = " + userId, SyranexLogType.Debug);
            // SubscriptionManager builds the request from the user id and duration, and this
            // coroutine only waits for it.
            WWW www = SubscriptionManager.Instance.SessionDone(userId, duration);
            yield return www;

            if (www.isDone)
            {
                SyranexLog.write(www.text, SyranexLogType.Debug);

                if (string.IsNullOrEmpty(www.error) == false)
                {
                    SyranexLog.write(www.error, SyranexLogType.Warning);
                    // As in the other coroutines, OnError gets the raw details unless the server
                    // sent a non-empty message, which then goes to OnInfo.
                    Hashtable jsonResult = Json.JsonDecode(www.text) as Hashtable;
                    if (jsonResult == null || !jsonResult.ContainsKey("message") || string.IsNullOrEmpty(jsonResult["message"].ToString()))
                    {
                        OnError("SessionDoneCoroutine, response error.",
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                    else if (jsonResult.ContainsKey("message"))
                    {
                        OnInfo(jsonResult["message"].ToString());
                    }
                    else
                    {
                        OnError("SessionDoneCoroutine, userId: " + userId,
                                                        new Hashtable()
                            {
                            { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" },
                            { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" }
                            });
                    }
                }
                else
                {
                    OnSessionDoneSuccess();
                }
            }
        } // End else CheckConnection is true	
    }
}
}
