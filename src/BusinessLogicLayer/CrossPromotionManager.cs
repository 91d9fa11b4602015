/*
 * Builds parameter tables for three cross-promotion requests and passes each to the inherited
 * ExecuteRequest. Every method returns the resulting WWW without waiting on it or reading it.
 */
using System.Collections;
using UnityEngine;

namespace Syranex.Sdk.BusinessLogicLayer
{
    public class CrossPromotionManager : AManager<CrossPromotionManager>
    {
        internal WWW GetCrossPromotionGames()
        {
            Hashtable hash = new Hashtable();

            // No parameters are added, so the games request goes out with an empty table.
            WWW www = ExecuteRequest("games", hash, "", true);

            return www;
        }

        internal WWW GetCrossPromotionGameImage(string iconURL)
        {
            Hashtable hash = new Hashtable();

            // Unlike the other two calls, the endpoint argument is empty, the icon URL goes in the
            // third argument and the last flag is false.
            WWW www = ExecuteRequest("", hash, iconURL, false);

            return www;
        }

        internal WWW GetCrossPromotionSettings(string game, string platform, string userID, string language, string ruleId, string day)
        {
            Hashtable hash = new Hashtable();

            hash.Add("game", game);
            hash.Add("platform", platform);
            hash.Add("userId", userID);
            hash.Add("language", language);
            hash.Add("ruleId", ruleId);
            hash.Add("day", day);
            WWW www = ExecuteRequest("settings/get", hash, "", true);

            return www;
        }
    }
}
