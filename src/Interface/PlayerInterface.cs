/*
 * Registers, updates and switches the game's players and sets a player's subtopic, all through
 * Unity coroutines that report back by callback. RegisterPlayer is the core: it checks its inputs
 * and the connection, then either edits the current player or creates a new one on the server,
 * parses the JSON reply, stores the result and starts saving the returned subtopics. UpdatePlayer
 * only forwards to it. PlayerPrefs holds the shared state: the user id, the current player id and
 * a per-player avatar index. SetPlayerSubtopic downloads questions, saves them on a worker thread
 * and then pushes the changed player to the server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using Syranex.Sdk.Util;
using Syranex.Core.Entities.Questions;
using static Syranex.Core.Subject;
using Syranex.Sdk.BusinessLogicLayer;
using static Syranex.Core.Gender;
using Syranex.Core.JsonTools;
using Syranex.Core.Entities;
using Syranex.Sdk.Network;
using UnityEngine;

namespace Syranex.Sdk.Interface
{
    public class PlayerInterface : MonoInterface<PlayerInterface>
    {
        /// <summary>
        /// Call counter for SetPlayerSubtopic. Each call takes the next value, so an older call
        /// that is still waiting can see that a newer one has replaced it.
        /// </summary>
        private int _setPlayerSubThreadId = 0;

        public PlayerInterface() : base()
        { }

        public IEnumerator UpdatePlayer(bool maleToggle, bool femaleToggle, string nickname, int grade, int avatarIndex, string deviceIdentifier, string token, SubjectType subject, Action<string> OnInfo, Action<string, object> OnError, Action RegisterPlayerSuccess, Action OnFinishedDownloadingAndSavingSubtopics)
        {
            // Runs RegisterPlayer in update mode and waits for it to finish. In that mode the
            // userId only has to exist and is not sent.
            yield return StartCoroutine(RegisterPlayer(true, maleToggle, femaleToggle, nickname, grade, avatarIndex, deviceIdentifier, token, subject, OnInfo, OnError, RegisterPlayerSuccess, OnFinishedDownloadingAndSavingSubtopics));
        }

        public IEnumerator RegisterPlayer(bool updatePlayer, bool maleToggle, bool femaleToggle, string nickname, int grade, int avatarIndex, string deviceIdentifier, string token, SubjectType subject, Action<string> OnInfo, Action<string, object> OnError, Action RegisterPlayerSuccess, Action OnFinishedDownloadingAndSavingSubtopics)
        {
            // Reads the account id stored in PlayerPrefs earlier. Without it, neither mode can go
            // on.
            string userId = PlayerPrefs.GetString("syranex_userId");

            GenderType gender = GenderType.NotSet;
            // Male wins when both toggles are on. With neither toggle on, gender stays NotSet.
            if (maleToggle)
            {
                gender = GenderType.Male;
            }
            else if (femaleToggle)
            {
                gender = GenderType.Female;
            }

            if (string.IsNullOrEmpty(userId) == true)
            {
                OnError("RegisterPlayer, UserId is emoty.", "UserId cannot be empty when trying to register player.");
            }
            else if (string.IsNullOrEmpty(nickname) == true || grade < 0 || grade > 5)
            {
                OnInfo("player nickname or grade not set");
            }
            else if (CheckConnection() == false)
            {
                OnInfo("Please check your internet connection.");
            }
            else if (updatePlayer == true)
            {
                // Update mode edits the current player object in place instead of building a new
                // one.
                Player player = GetPlayer();

                player.Gender = gender;
                player.Grade = grade;
                player.Nickname = nickname;
                player.Subject = subject;

                // The edited player is saved locally before the request. The local change stays
                // even if the server then rejects it.
                PlayerManager.Instance.SaveCurrentPlayer(player);

                WWW wwwUpdatePlayer = PlayerManager.Instance.UpdatePlayer(player, deviceIdentifier, token, Backend.SyranexGameName, subject);

                // Yielding the WWW suspends the coroutine until the request ends. That keeps the
                // yield outside the try below, since C# does not allow a yield return inside a try
                // that has a catch.
                yield return wwwUpdatePlayer;

                try
                {
                    if (wwwUpdatePlayer.isDone == true)
                    {
                        SyranexLog.write(wwwUpdatePlayer.text, SyranexLogType.Debug);
                        // A reply that is not a JSON object decodes to null and takes the error
                        // branch.
                        Hashtable rawresult = Json.JsonDecode(wwwUpdatePlayer.text) as Hashtable;

                        if (!string.IsNullOrEmpty(wwwUpdatePlayer.error) || rawresult == null)
                        {
                            SyranexLog.write(wwwUpdatePlayer.error, SyranexLogType.Warning);

                            // If there is no usable "message" in the reply, the raw text and error
                            // go to OnError. Otherwise the server's message goes to OnInfo.
                            if (rawresult == null || rawresult.ContainsKey("message") == false || string.IsNullOrEmpty(rawresult["message"].ToString()))
                            {
                                // Double quotes in the reply are swapped for single quotes, and a
                                // fixed string stands in when the text or error is null.
                                OnError("RegisterPlayer (updatePlayer), response error.", new Hashtable() { { "www.text", wwwUpdatePlayer.text != null ? wwwUpdatePlayer.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", wwwUpdatePlayer.error != null ? wwwUpdatePlayer.error.Replace('"', '\'') : "rearesult.error is null" } });
                            }
                            else if (rawresult.ContainsKey("message"))
                            {
                                OnInfo(rawresult["message"].ToString());
                            }
                            else
                            {
                                OnError("RegisterPlayer (updatePlayer)", new Hashtable() { { "www.text", wwwUpdatePlayer.text != null ? wwwUpdatePlayer.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", wwwUpdatePlayer.error != null ? wwwUpdatePlayer.error.Replace('"', '\'') : "rearesult.error is null" } });
                            }
                        }
                        else
                        {
                            if (avatarIndex >= 0)
                            {
                                // The avatar is keyed by the current player's id, because update
                                // mode does not get a new id. A negative avatarIndex leaves the
                                // stored avatar unchanged.
                                PlayerPrefs.SetInt("skidosavatar_" + GetPlayerId(), avatarIndex);
                            }

                            if (rawresult.ContainsKey("subtopics") && rawresult["subtopics"] is ArrayList)
                            {
                                // The subtopic save runs as its own coroutine and is not awaited.
                                // So RegisterPlayerSuccess below can fire before
                                // OnFinishedDownloadingAndSavingSubtopics.
                                StartCoroutine(SetupManager.Instance.SaveSubtopics(rawresult["subtopics"] as ArrayList, rawresult["subtopicNames"] as Hashtable, OnError, OnFinishedDownloadingAndSavingSubtopics));
                            }
                            else
                            {
                                OnError("RegisterPlayer (updatePlayer), Subtopics missing.", new Hashtable() { { "www.text", wwwUpdatePlayer.text != null ? wwwUpdatePlayer.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", wwwUpdatePlayer.error != null ? wwwUpdatePlayer.error.Replace('"', '\'') : "rearesult.error is null" } });
                            }

                            // Success is reported even when subtopics were missing and OnError
                            // already fired.
                            RegisterPlayerSuccess();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Parsing failures inside the try, such as a key holding a null value, arrive
                    // here with the stack trace as the detail.
                    OnError(e.Message, e.StackTrace);
                }
            }
            else
            {
                // Create mode sends the grade as text and the stored userId. The server has to
                // answer with a playerId for the create to count.
                WWW www = PlayerManager.Instance.CreatePlayer(userId, nickname, grade.ToString(), gender, deviceIdentifier, token, Backend.SyranexGameName, subject);

                yield return www;

                try
                {
                    if (www.isDone == true)
                    {
                        SyranexLog.write(www.text, SyranexLogType.Debug);
                        Hashtable rawresult = Json.JsonDecode(www.text) as Hashtable;

                        // The create only counts as done if there is no transport error, the reply
                        // decodes to an object, and it has a non-empty "playerId".
                        if (!string.IsNullOrEmpty(www.error) || rawresult == null || !rawresult.ContainsKey("playerId") || string.IsNullOrEmpty(rawresult["playerId"].ToString()))
                        {
                            // result is NOT OK
                            SyranexLog.write(www.error, SyranexLogType.Warning);

                            if (rawresult == null || rawresult.ContainsKey("message") == false || string.IsNullOrEmpty(rawresult["message"].ToString()))
                            {
                                // When the connection has dropped by now, no callback fires for
                                // this failure.
                                if (CheckConnection() == true)
                                {
                                    OnError("RegisterPlayer, response error.", new Hashtable() { { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" } });
                                }
                            }
                            else if (rawresult.ContainsKey("message"))
                            {
                                // Server-supplied text, such as a validation message, is shown to
                                // the caller as info, not as an error.
                                OnInfo(rawresult["message"].ToString());
                            }
                            else if (!rawresult.ContainsKey("playerId") || string.IsNullOrEmpty(rawresult["playerId"].ToString()))
                            {
                                OnError("RegisterPlayer, PlayerId missing.", new Hashtable() { { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" } });
                            }
                            else
                            {
                                OnError(rawresult["message"].ToString(), new Hashtable() { { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" } });
                            }
                        }
                        else
                        {
                            string playerId = rawresult["playerId"].ToString();
                            // The player is stored locally before syranex_playerId is written and
                            // before SetCurrentPlayer, which then selects it as the current
                            // player.
                            PlayerManager.Instance.SavePlayer(userId, playerId, nickname, Convert.ToInt32(grade), gender, subject);

                            //check if subtopics where downloaded
                            if (rawresult.ContainsKey("subtopics") && rawresult["subtopics"] is ArrayList)
                            {
                                // As in update mode, the subtopic save is started and not awaited.
                                StartCoroutine(SetupManager.Instance.SaveSubtopics(rawresult["subtopics"] as ArrayList, rawresult["subtopicNames"] as Hashtable, OnError, OnFinishedDownloadingAndSavingSubtopics));
                            }
                            else
                            {
                                OnError("RegisterPlayer, Subtopics missing.", new Hashtable() { { "www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null" } });
                            }

                            // The new id becomes the active player id. The avatar is stored under
                            // that new id instead of the previous current player.
                            PlayerPrefs.SetString("syranex_playerId", playerId);
                            if (avatarIndex >= 0)
                            {
                                PlayerPrefs.SetInt("skidosavatar_" + playerId, avatarIndex);
                            }
                            // PlayerPrefs.Save writes the id and avatar to disk before
                            // SetCurrentPlayer reads the current player.
                            PlayerPrefs.Save();
                            PlayerManager.Instance.SetCurrentPlayer();
                            RegisterPlayerSuccess();
                        }
                    }
                }
                catch (Exception e)
                {
                    OnError(e.Message, e.StackTrace);
                }
            }
        }

        // Set player and download subtopics
        public IEnumerator LoginWithPlayer(string id, Action<string> OnInfo, Action<string, object> OnError, Action OnLoginWithNewPlayer, Action OnFinishedDownloadingAndSavingSubtopics)
        {
            // Nothing is changed when offline, so the previous player stays current.
            if (CheckConnection() == false)
            {
                OnInfo("Please check your internet connection.");
            }
            else
            {
                // The id is persisted first because SetCurrentPlayer selects the player from the
                // stored "syranex_playerId".
                PlayerPrefs.SetString("syranex_playerId", id);
                PlayerPrefs.Save();
                Player player = PlayerManager.Instance.SetCurrentPlayer();

                SyranexLog.write("logged in with player id: " + id, SyranexLogType.Debug);

                // The caller is told about the switch before the subtopic download starts. Its
                // later progress and failures come through OnInfo, OnError and the finish
                // callback.
                OnLoginWithNewPlayer();

                // The download uses the subject and grade of the newly selected player.
                // CheckConnection is passed as a delegate so the download can test the connection
                // again later.
                yield return SetupManager.Instance.DownloadSubtopics(this, player.Subject, player.Grade, CheckConnection, OnInfo, OnError, OnFinishedDownloadingAndSavingSubtopics);
            }
        }

        public string GetPlayerName()
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();

            return player.Nickname;
        }

        public int GetPlayerGrade()
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();

            return player.Grade;
        }

        /// <summary>
        /// Returns the id of whichever player is current. RegisterPlayer's update mode uses it to
        /// key the avatar.
        /// </summary>
        public string GetPlayerId()
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();

            return player.id;
        }

        public Player GetPlayer()
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();

            return player;
        }

        public List<Player> GetUsersPlayers()
        {
            // Lists only the players whose UserId matches the account id stored in PlayerPrefs.
            string userId = PlayerPrefs.GetString("syranex_userId");

            List<Player> players = PlayerManager.Instance.GetPlayers(x => x.UserId == userId);

            return players;
        }

        public Subtopic GetPlayerSubtopic()
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();
            // The subtopic is looked up for the current player's stored subtopic state.
            Subtopic subtopic = QuestionManager.Instance.GetCurrentSubtopic(player);

            return subtopic;
        }

        public void SetPlayerSubject(SubjectType subject)
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();
            player.Subject = subject;
            // Only the subject changes here. Nothing is sent to the server.
            PlayerManager.Instance.Save(player, true);
        }

        public void SetPlayerGrade(int grade)
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();
            player.Grade = grade;
            // Only the grade changes here. Nothing is sent to the server.
            PlayerManager.Instance.Save(player, true);
        }

        public IEnumerator SetPlayerSubtopic(string subtopicId, string deviceIdentifier, string token, SubjectType subject, Action<string> OnInfo, Action<string, object> OnError)
        {
            SyranexLog.write("SetPlayerSubtopic called subtopicId = " + subtopicId, SyranexLogType.Debug);
            if (string.IsNullOrEmpty(subtopicId) == true)
            {
                // The error detail repeats every argument, including the token, to help find where
                // the empty id came from.
                OnError("SetPlayerSubtopic, subtopicId is null or empty.", "subtopicId: " + subtopicId + " deviceIdentifier: " + deviceIdentifier + " token: " + token + " subject: " + subject + ". The string parameter subtopicId cannot be null or empty when calling SetPlayerSubtopic.");
            }
            else
            {
                Player player = PlayerManager.Instance.GetCurrentPlayer();
                player.subtopicId = subtopicId;
                // The new subtopic is saved locally before any waiting. An offline or replaced
                // call still leaves the player pointing at it.
                PlayerManager.Instance.SaveCurrentPlayer(player);

                int offlineRounds = 0;
                // Taking the counter value marks this call as the latest. If another call starts
                // during the wait, this call's loop ends and it sends no download.
                _setPlayerSubThreadId++;
                int currentSubThreadId = _setPlayerSubThreadId;

                // While the device reports no network, the call waits in rounds of 6 seconds, up
                // to 10 rounds, which is about 60 seconds. The loop also ends as soon as the
                // network returns or a newer call starts.
                while (currentSubThreadId == _setPlayerSubThreadId && offlineRounds < 10 && Application.internetReachability == NetworkReachability.NotReachable)
                {
                    yield return new WaitForSeconds(6);
                    offlineRounds++;
                }

                // The connection is checked before the replacement test. A replaced call that is
                // still offline therefore reports the connection message instead of ending
                // silently.
                if (CheckConnection() == false)
                {
                    OnInfo("Please check your internet connection.");
                }
                else if (currentSubThreadId != _setPlayerSubThreadId)
                {

                }
                else
                {
                    WWW wwwSetPlayerSubtopic = QuestionManager.Instance.DownloadQuestionsForSubtopic(subtopicId);

                    yield return wwwSetPlayerSubtopic;

                    // The reply text is copied into a local string on the coroutine, so the worker
                    // thread only touches that string and not the WWW object.
                    string wwwText = wwwSetPlayerSubtopic.text;

                    if (wwwSetPlayerSubtopic.isDone == true)
                    {
                        if (string.IsNullOrEmpty(wwwSetPlayerSubtopic.error))
                        {
                            // Parsing and saving the questions run on a background thread, so the
                            // frame loop is not blocked. Exceptions there are only logged and
                            // never reach OnError.
                            System.Threading.Thread saveQuestionsThread = new System.Threading.Thread(() => {
                                System.Threading.Thread.CurrentThread.IsBackground = true;
                                try
                                {
                                    QuestionManager.Instance.SaveQuestionsForSubtopic(wwwText);
                                }
                                catch(Exception e)
                                {
                                    SyranexLog.write(e);
                                }
                            });
                            saveQuestionsThread.Start();

                            // The player update is sent without waiting for the question save
                            // thread to finish. The server hears of the new subtopic even if
                            // saving later fails.
                            WWW wwwUpdatePlayer = PlayerManager.Instance.UpdatePlayer(player, deviceIdentifier, token, Backend.SyranexGameName, subject);

                            yield return wwwUpdatePlayer;

                            if (wwwUpdatePlayer.isDone == true)
                            {
                                if (!string.IsNullOrEmpty(wwwUpdatePlayer.error))
                                {
                                    SyranexLog.write(wwwUpdatePlayer.error, SyranexLogType.Warning);

                                    // A failed player update is reported only while the connection
                                    // is still up. Otherwise it is just logged.
                                    if (CheckConnection() == true)
                                    {
                                        OnError("SetPlayerSubtopic (update player), response error.", new Hashtable() { { "www.text", wwwUpdatePlayer.text != null ? wwwUpdatePlayer.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", wwwUpdatePlayer.error != null ? wwwUpdatePlayer.error.Replace('"', '\'') : "rearesult.error is null" } });
                                    }
                                }
                            }
                        }
                        else
                        {
                            SyranexLog.write(wwwSetPlayerSubtopic.error, SyranexLogType.Warning);
                            // A failed question download skips both the save and the player
                            // update, so the server never hears of the new subtopic, though it is
                            // already saved locally.
                            OnError("SetPlayerSubtopic (download qestions), response error.", new Hashtable() { { "www.text", wwwSetPlayerSubtopic.text != null ? wwwSetPlayerSubtopic.text.Replace('"', '\'') : "rawresult.text is null" }, { "www.error", wwwSetPlayerSubtopic.error != null ? wwwSetPlayerSubtopic.error.Replace('"', '\'') : "rearesult.error is null" } });
                        }
                    }
                }
            }
        }
    }
}
