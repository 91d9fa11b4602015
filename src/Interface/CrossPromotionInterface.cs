/*
 * Wraps the cross-promotion downloads of CrossPromotionManager in Unity coroutines, which a caller
 * must run with StartCoroutine. Each coroutine gets a WWW request from the manager, yields until
 * it finishes, then handles the result. The game list is decoded with Json.JsonDecode and sent to
 * subscribers through an event. The icon is loaded into a texture the caller supplies. The
 * settings are written to PlayerPrefs before their event fires, so listeners can already read the
 * stored values.
 */
namespace Syranex.Sdk.Interface
{
    using System.Collections;
    using System.Collections.Generic;

    using Syranex.Core.JsonTools;
    using Syranex.Sdk.BusinessLogicLayer;
    using Syranex.Sdk.Util;

    using UnityEngine;

    public class CrossPromotionInterface : MonoInterface<CrossPromotionInterface>
    {
        /// <summary>
        /// Raised only when the response decodes to a JSON array and the request reports no error;
        /// nothing is raised on failure, so subscribers get no failure signal.
        /// </summary>
        public event CrossPromotionGamesRecieved CrossPromotionGamesRecievedEvent;

        public delegate void CrossPromotionGamesRecieved(List<CrossPromotionGame> games);

        /// <summary>
        /// One entry of the decoded game list; each field takes the string form of the matching key
        /// in one JSON object.
        /// </summary>
        public struct CrossPromotionGame
        {
            public string IconLink;

            public string Link;

            public string Name;

            public string Id;
        }
        public event CrossPromotionSettingsReceived CrossPromotionSettingsReceivedEvent;

        /// <summary>
        /// Delegate for the received CrossPromotion Settings
        /// </summary>
        public delegate void CrossPromotionSettingsReceived(Hashtable table);
        /// <summary>
        /// gameName is not sent to the manager; it is only appended to each game's link. Every
        /// element of the decoded array is cast to Hashtable, so each must be a JSON object.
        /// </summary>
        public IEnumerator GetCrossPromotionGames(string gameName)
        {
            WWW request = CrossPromotionManager.Instance.GetCrossPromotionGames();
            yield return request;

            if (request.isDone)
            {
                SyranexLog.write("Get CrossPromotion Games: " + request.text, SyranexLogType.Debug);

                ArrayList gameArray = Json.JsonDecode(request.text) as ArrayList;

              
                // A request error, or a body that does not decode to an array, ends the coroutine
                // here with a warning and no event.
                if (!string.IsNullOrEmpty(request.error) || gameArray == null)
                {
                    SyranexLog.write(request.error, SyranexLogType.Warning);
                }
                else
                {
                    List<CrossPromotionGame> games = new List<CrossPromotionGame>();

                    for (int i = 0; i < gameArray.Count; i++)
                    {
                        Hashtable game = (Hashtable)gameArray[i];
                        // Link is the server link with gameName appended as plain text, so link
                        // "x/" and gameName "Quiz" give "x/Quiz".
                        games.Add(
                            new CrossPromotionGame()
                                {
                                    Name = game["name"].ToString(), 
                                    Id = game["id"].ToString(),
                                    IconLink  = game["iconLink"].ToString(), 
                                    Link = game["link"].ToString() + gameName
                                }
                            );
                    }

                    if (CrossPromotionGamesRecievedEvent != null)
                    {
                        CrossPromotionGamesRecievedEvent(games);
                    }
                }
            }
        }

        /// <summary>
        /// The caller must create the texture beforehand. On success its contents are replaced by
        /// the downloaded image; on error it is left as it was and only a warning is logged.
        /// </summary>
        public IEnumerator GetCrossPromotionGameImage(string iconURL, Texture2D texture)
        {
            WWW request = CrossPromotionManager.Instance.GetCrossPromotionGameImage(iconURL);
            yield return request;

            if (request.isDone)
            {
                if (!string.IsNullOrEmpty(request.error))
                {
                    SyranexLog.write(request.error, SyranexLogType.Warning);
                }
                else
                {
                    request.LoadImageIntoTexture(texture);
                }
            }
        }

        /// <summary>
        /// All six arguments go to the manager unchanged. Nothing is logged or raised when the body
        /// fails to decode or has no crosspromotionSettings entry.
        /// </summary>
        public IEnumerator GetCrossPromotionSettings(string game, string platform, string userId, string language, string ruleId, string day)
        {
            WWW request = CrossPromotionManager.Instance.GetCrossPromotionSettings(game, platform, userId, language, ruleId, day);
            yield return request;

            if (request.isDone)
            {
                Hashtable table = Json.JsonDecode(request.text) as Hashtable;

                if (table != null)
                {
                    if (table["crosspromotionSettings"] != null)
                    {
                        SyranexLog.write("CROSS PROMOTION SETTINGS RECEIVED");
                        Hashtable settings = table["crosspromotionSettings"] as Hashtable;
                        // The value is unboxed to bool, so settings["active"] must be a JSON
                        // boolean or the cast throws.
                        if ((bool)settings["active"])
                        {
                            PlayerPrefs.SetInt("crossPromotionActive", 1);
                        }
                        else
                        {
                            PlayerPrefs.SetInt("crossPromotionActive", 0);
                        }

                        PlayerPrefs.SetString("crossPromotionLink", settings["link"].ToString());
                        // Both counts are parsed from their text, so the JSON number 3 stores 3.
                        // Text that is not an integer makes int.Parse throw, and then the event
                        // below is not raised.
                        PlayerPrefs.SetInt("crossPromotionDisplayLimit", int.Parse(settings["maxTimesInDay"].ToString()));
                        PlayerPrefs.SetInt("crossPromotionSessionInterval", int.Parse(settings["afterAppSessionsCount"].ToString()));

                        SyranexLog.write("Calling cross Promo EVENTS");
                        // Subscribers receive the inner settings table, not the whole response.
                        if (CrossPromotionSettingsReceivedEvent != null)
                        {
                            CrossPromotionSettingsReceivedEvent(settings);
                        }
                    }
                }
            }
        }
    }
}
