/*
 * Keeps the active player in memory and finds it from the player id saved in PlayerPrefs, or else
 * from the first stored player of the current user. It also builds the create and update requests
 * for the player backend. GetCurrentPlayer returns the cached player or calls SetCurrentPlayer.
 * SetCurrentPlayer queries DataContext and fills the cache, and on the fallback path it also saves
 * the id. ClearExistingPlayers empties the cache, the stored players and the saved id, so the next
 * lookup takes the fallback path. CreatePlayer and UpdatePlayer hand the WWW from ExecuteRequest
 * back to the caller.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;
using Syranex.Core.JsonTools;
using Syranex.Sdk.DataLayer;
using Syranex.Sdk.Exceptions;
using Syranex.Sdk.Util;
using UnityEngine;

#endregion

namespace Syranex.Sdk.BusinessLogicLayer
{
    public class PlayerManager : AManager<PlayerManager>
    {
        /// <summary>
        /// Cached current player; null until SetCurrentPlayer or SaveCurrentPlayer sets it, and
        /// reset by ClearExistingPlayers.
        /// </summary>
        private Player _player;

        /// <summary>
        /// Only a null result counts as failure: the error is reported through SyranexError, then
        /// PlayerNotFoundException is thrown. An empty list is returned as it is.
        /// </summary>
        internal List<Player> GetPlayers(Expression<Func<Player, bool>> predicate)
        {
            List<Player> players = DataContext.Instance.Get(predicate);
            if (players == null)
            {
                SyranexError.ThrowSyranexError("GetPlayers, players not found", "",
                    new StackTrace(), true);
                throw new PlayerNotFoundException("GetPlayers, players not found");
            }
            return players;
        }

        public Player GetCurrentPlayer()
        {
            if (_player != null)
                return _player;
            else
                return SetCurrentPlayer();
        }

        public void ClearExistingPlayers()
        {
            _player = null;
            DataContext.Instance.RemoveAllType<Player>();
            // Writing an empty string makes the next SetCurrentPlayer take the empty-id branch and
            // fall back to the current user's players.
            PlayerPrefs.SetString("syranex_playerId", "");
        }

        public Player SetCurrentPlayer()
        {
            string playerId = PlayerPrefs.GetString("syranex_playerId");
            if (string.IsNullOrEmpty(playerId))
            {
                SyranexLog.write("playerId is empty or null.", SyranexLogType.Debug);
                // Fallback: takes the first stored player whose UserId matches the current user's
                // id and saves its id in PlayerPrefs, so later calls use the direct id lookup.
                var user = AManager<UserManager>.Instance.GetCurrentUser();
                var userPlayers = DataContext.Instance.Get<Player>(x => x.UserId == user.id);
                if (userPlayers.Count > 0)
                {
                    _player = userPlayers.FirstOrDefault();
                    PlayerPrefs.SetString("syranex_playerId", _player.id);
                    PlayerPrefs.Save();
                    return _player;
                }
                // Reached when the current user has no stored player; the error is reported before
                // PlayerNotFoundException is thrown.
                SyranexError.ThrowSyranexError("SetCurrentPlayer, default playerId not found",
                    "string.IsNullOrEmpty(playerId) and userPlayers.Count != 1", new StackTrace(),
                    true);
                throw new PlayerNotFoundException("Default playerId not found");
            }
            SyranexLog.write(PlayerPrefs.GetString("syranex_playerId"), SyranexLogType.Debug);
            // A null result and an empty list both end in PlayerNotFoundException, and a saved id
            // that no longer matches a stored player is left in PlayerPrefs.
            var players = DataContext.Instance.Get<Player>(x => x.id == playerId);
            if (players == null)
            {
                SyranexError.ThrowSyranexError("SetCurrentPlayer, default player not found", "players == null",
                    new StackTrace(), true);
                throw new PlayerNotFoundException("Default player not found");
            }
            var player = players.FirstOrDefault();
            if (player == null)
            {
                SyranexError.ThrowSyranexError("SetCurrentPlayer, default player not found", "player == null",
                    new StackTrace(), true);
                throw new PlayerNotFoundException("Default player not found");
            }
            _player = player;
            return _player;
        }

        /// <summary>
        /// Updates the cache and persists through Save; unlike the fallback in SetCurrentPlayer it
        /// does not write the id to PlayerPrefs.
        /// </summary>
        internal void SaveCurrentPlayer(Player player)
        {
            _player = player;
            Save(player, true);
        }

        internal WWW UpdatePlayer(Player player, string deviceIdentifier, string token, string game,
            Subject.SubjectType subject)
        {
            // Local offset from UTC in whole hours, sent as a string. DateTime.Now and
            // DateTime.UtcNow are read one after the other, and rounding absorbs the tiny gap.
            // Math.Round rounds halves to even, so a UTC+5:30 offset of 5.5 becomes 6.
            TimeSpan diff = DateTime.Now - DateTime.UtcNow;
            double timeZone = System.Math.Round(diff.TotalHours);
            UpdatePlayerDTO playerJData = new UpdatePlayerDTO
            {
                gender = Gender.GetStringFromGenderType(player.Gender),
                grade = player.Grade,
                playerId = player.id,
                userId = player.UserId,
                username = player.Nickname,
                language = Constants.GetLanguage(Application.systemLanguage.ToString()),
                deviceId = deviceIdentifier,
                token = token,
                mobileVersion = SystemInfo.operatingSystem,
                defaultSubtopicId = player.subtopicId,
                game = game,
                subject = Subject.GetStringFromSubjectType(subject),
                timeZone = timeZone.ToString(),
                deviceModel = SystemInfo.deviceModel
            };
            // The DTO is turned into a Hashtable so it goes through the same ExecuteRequest form
            // as the Hashtable built in CreatePlayer.
            JsonHelper jsontools = new JsonHelper();
            WWW www =
                ExecuteRequest<Hashtable>(
                    "user/updateplayer",
                    jsontools.ToHashtable(playerJData), "", true);
            return www;
        }

        /// <summary>
        /// Builds the player locally and stores it through Save. Neither the cache nor PlayerPrefs
        /// is changed, so it does not become the current player by itself.
        /// </summary>
        internal Player SavePlayer(string userId, string id, string nickname, int grade,
            Gender.GenderType gender, Subject.SubjectType subject)
        {
            Player player =
                new Player
                {
                    UserId = userId,
                    id = id,
                    Nickname = nickname,
                    Grade = grade,
                    Gender = gender,
                    Subject = subject
                };
            Save(player, true);
            return player;
        }

        internal WWW CreatePlayer(string userId, string nickname, string grade,
            Gender.GenderType gender, string deviceIdentifier, string token, string game,
            Subject.SubjectType subject)
        {
            TimeSpan diff = DateTime.Now - DateTime.UtcNow;
            double timeZone = System.Math.Round(diff.TotalHours);

            // Hashtable.Add throws on a duplicate key, so each key is added once. Grade is sent as
            // the string passed in, while UpdatePlayer sends player.Grade.
            Hashtable data = new Hashtable();
            data.Add("username", nickname);
            data.Add("userId", userId);
            data.Add("grade", grade);
            data.Add("gender", Gender.GetStringFromGenderType(gender));
            data.Add("deviceId", deviceIdentifier);
            data.Add("token", token);
            data.Add("mobileVersion", SystemInfo.operatingSystem);
            data.Add("game", game);
            data.Add("subject", Subject.GetStringFromSubjectType(subject));
            data.Add("language", Constants.GetLanguage(Application.systemLanguage.ToString()));
            data.Add("deviceModel", SystemInfo.deviceModel);
            data.Add("timeZone", timeZone.ToString());
            WWW www =
                ExecuteRequest<Hashtable>("user/addplayer", data,
                    "", true);
            return www;
        }
    }
}
