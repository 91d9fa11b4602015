/*
 * Runs the user account flows as Unity coroutines: registration, email/password login, anonymous
 * device login, turning an anonymous account into a registered one, the password-reset email and
 * terms acceptance. Each flow checks its input and connectivity, asks UserManager for a WWW
 * request, yields until the request finishes, decodes the JSON body into a Hashtable and reports
 * through the callbacks the caller supplied. State shared between flows lives in the PlayerPrefs
 * keys syranex_userId, syranex_playerId, syranex_termsAccepted and syranex_skippedSignup.
 * Registration and login write these keys, and a later email login sends the stored user id.
 * ResetPassword is itself a coroutine, so the caller must start it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.Util;
using Syranex.Core.Entities;
using UnityEngine;
using Syranex.Core;
using Syranex.Core.JsonTools;


namespace Syranex.Sdk.Interface
{
	public class UserInterface : MonoInterface<UserInterface>
	{
		public UserInterface()
		{
		}
		
		/// <summary>
		/// Returns at once; the outcome arrives later through exactly one of OnInfo, OnError or
		/// CreateUserSuccess, or through none of them when the failure is silent (see below).
		/// deeplinkInfo is passed unchanged to UserManager.CreateUser.
		/// </summary>
		public void RegisterNewUser(string email,
									string password,
									bool termsConfirmed,
									Action<string> OnInfo,
									Action<string, Hashtable> OnError,
									Action CreateUserSuccess,
									Dictionary<string, string> deeplinkInfo = null) {
			StartCoroutine(this.RegisterUser(email,
			                                 password,
			                                 termsConfirmed,
			                                 OnInfo,
			                                 OnError,
			                                 CreateUserSuccess,
			                                 deeplinkInfo));
		}
		
		private IEnumerator RegisterUser(string email,
										 string password,
										 bool termsConfirmed,
										 Action<string> OnInfo,
										 Action<string, Hashtable> OnError,
										 Action CreateUserSuccess,
										 Dictionary<string, string> deeplinkInfo) {
			// Missing credentials count as a user-facing message, not an error, and no request is
			// sent.
			if ((string.IsNullOrEmpty(email)) ||
				(string.IsNullOrEmpty(password)))  {
				OnInfo.Invoke("Email or password not set");
				                                   
                yield break;
			}
			
			if(!CheckConnection()) {
				OnInfo.Invoke("Please check your internet connection.");
				yield break;
            }
			
			WWW www = UserManager.Instance.CreateUser(email,
													  password,
													  termsConfirmed,
			                                          deeplinkInfo);
			
			// Suspends the coroutine until the request completes, whether it succeeds or fails.
			yield return www;
			
			if(www.isDone)
			{
				SyranexLog.write(www.text, SyranexLogType.Debug);
				
                //Test if error
				Hashtable rawresult = Json.JsonDecode(www.text) as Hashtable;
				
				// Success needs all three: no transport error, a body that decodes to a JSON
				// object, and an "id" key. For example, a body of {"message":"Email taken"} has no
				// id, so it goes down the failure path and reaches OnInfo("Email taken").
				if((!string.IsNullOrEmpty(www.error)) ||
					(rawresult == null) ||
					(!rawresult.ContainsKey("id")))
				{
					SyranexLog.write(www.error, SyranexLogType.Warning);

					// A server message is preferred over a generic error. When there is no usable
					// message, OnError fires only if the connection is still up, so a failure
					// while offline reports nothing to the caller.
					if ((rawresult == null) || ((!rawresult.ContainsKey("message")) || (string.IsNullOrEmpty(rawresult["message"].ToString()) )) ) {
						if(CheckConnection())
                        {
                            // Double quotes in the raw text and error are replaced with single
                            // quotes before they go into the diagnostic table passed to OnError.
                            OnError.Invoke("RegisterUser, response error.", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
                        }
					} else if (rawresult.ContainsKey("message")) {
						OnInfo.Invoke(rawresult["message"].ToString());
					} else {
                        OnError.Invoke("RegisterUser error", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
					}
				} else {
					// The final argument 0 is the same value that the email-login path saves,
					// while the anonymous path saves 1, marked "not registered".
					UserManager.Instance.SaveUser(rawresult["id"].ToString(),
					                              email,
                                                  password,
					                              0);

					// The stored id is what a later email Login sends to the server as its user
					// id.
					PlayerPrefs.SetString("syranex_userId", rawresult["id"].ToString());
					PlayerPrefs.SetInt("syranex_termsAccepted", 1);
					PlayerPrefs.Save();

					SyranexLog.write("User registered, id is " + rawresult["id"], SyranexLogType.Debug);

					// Runs only after the user and prefs are saved, so the callback can read them.
					CreateUserSuccess.Invoke();
				}
			}
		}
		
		public User GetUser() {
			return UserManager.Instance.GetCurrentUser();
		}
		
		public bool HasUser() {
			return UserManager.Instance.HasCurrentUser();
		}
		
		public void Login(string email,
						  string password,
						  string deviceId,
						  bool afterPurchase,
						  Action<string> OnInfo,
						  Action<string, object> OnError,
						  Action<int> LoginUserSuccess,
						  Action OnFinishedDownloadingAndSavingSubtopics) {
			// An email login; the flag false makes LoginUser check the credentials and send the
			// stored user id.
			StartCoroutine(this.LoginUser(false, email, password, deviceId, afterPurchase, OnInfo, OnError, LoginUserSuccess, OnFinishedDownloadingAndSavingSubtopics));
		}
		
		public void SkipSignup(string deviceId,
							   Action<string> OnInfo,
							   Action<string, object> OnError,
							   Action<int> LoginUserSuccess,
							   Action OnFinishedDownloadingAndSavingSubtopics) {
			// An anonymous login; the empty email and password are never checked, because the
			// device id serves as both credentials.
			StartCoroutine(this.LoginUser(true, "", "", deviceId, false, OnInfo, OnError, LoginUserSuccess, OnFinishedDownloadingAndSavingSubtopics));
		}
		
		//skip signup represents whether the user logs in anonymously
		private IEnumerator LoginUser(bool skipsignup, string email, string password, string deviceId, bool afterPurchase, Action<string> OnInfo, Action<string, object> OnError, Action<int> LoginUserSuccess, Action OnFinishedDownloadingAndSavingSubtopics) {
			// Only the email path needs credentials; the anonymous path relies on deviceId alone.
			if(!skipsignup) {
				if((string.IsNullOrEmpty(email)) || (string.IsNullOrEmpty(password))){
					OnInfo.Invoke("Email or password not set");
	                yield break;
				}
            }
			
			if(!CheckConnection()) {
				OnInfo.Invoke("Please check your internet connection.");
				yield break;
            }

			WWW www = null;


			//Login only with the deviceId when the user skips the signup
			if(skipsignup) {
				// Anonymous login sends the device id as both login and password, with the
				// anonymous flag and no stored user id.
				www = UserManager.Instance.Login(deviceId, deviceId, true, "");
			} else {
				// Sends the previously stored user id, or an empty string when none was stored.
				www = UserManager.Instance.Login(email, password, false, PlayerPrefs.GetString("syranex_userId"));
			}
			
			yield return www;
			
			//Store player data, and user
			if(skipsignup) {
				// The device id is passed as email and password, so the local user record is keyed
				// by the device.
				ProcessLoginResult(www, skipsignup, deviceId, deviceId, deviceId, OnInfo, OnError, LoginUserSuccess, OnFinishedDownloadingAndSavingSubtopics);
			} else {
				ProcessLoginResult(www, skipsignup, email, password, deviceId, OnInfo, OnError, LoginUserSuccess, OnFinishedDownloadingAndSavingSubtopics);
			}
		}
		
		/// <summary>
		/// Turns a finished login response into the local user, its players, the prefs and the
		/// subtopic download, then reports the player count. Success needs no transport error, a
		/// JSON object body and a "userId" key.
		/// </summary>
		private void ProcessLoginResult(WWW rawresult, bool skipsignup, string email, string password, string deviceId, Action<string> OnInfo, Action<string, object> OnError, Action<int> LoginUserSuccess, Action OnFinishedDownloadingAndSavingSubtopics) {
			if(rawresult.isDone) {
				SyranexLog.write(rawresult.text, SyranexLogType.Debug);
				
                //Test if error
				Hashtable result = Json.JsonDecode(rawresult.text) as Hashtable;
				
				if((!string.IsNullOrEmpty(rawresult.error)) ||
					(result == null) ||
					(!result.ContainsKey("userId")))
				{
					SyranexLog.write(rawresult.error, SyranexLogType.Warning);
					
					// Unlike registration, a missing message always goes to OnError whatever the
					// connectivity, and even an empty message string goes to OnInfo.
					if ((result == null) || (!result.ContainsKey("message"))) {
			            OnError.Invoke("ProcessLoginResult, response error.", new Hashtable(){{"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}});
					} else if (result.ContainsKey("message")) {
						OnInfo.Invoke(result["message"].ToString());
					} else {
			            OnError.Invoke("ProcessLoginResult, error", new Hashtable(){{"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}});
					}
				} else {
					List<Player> players = new List<Player>();

					// Any previously stored user is cleared before the new one is saved, so two
					// accounts don't mix locally.
					if (!string.IsNullOrEmpty(PlayerPrefs.GetString("syranex_userId")))
						UserManager.Instance.ClearExistingUser();
					
					// An email is taken from the response only when the caller gave none.
					if(string.IsNullOrEmpty(email) && result.ContainsKey("email")) {
						email = result["email"].ToString();
					}

					if(result.ContainsKey("userNames"))
					{
						// Each entry is expected to be an object with id, nickname, gender, grade
						// and subject.
						ArrayList userNames = result["userNames"] as ArrayList;
						if (userNames != null)
						{
							foreach (var obj in userNames)
							{
								// Each entry is guarded on its own, so a bad entry is reported
								// through OnError and skipped while the rest are still added. A
								// non-object entry makes playerTable null and throws here. A grade
								// of "3" becomes 3, while "3a" throws a FormatException and drops
								// that player.
								try {
									Hashtable playerTable = obj as Hashtable;
									
									players.Add(new Player(){
										id = playerTable["id"].ToString(),
										UserId = result["userId"].ToString(),
										Nickname = playerTable["nickname"].ToString(),
										Gender = Gender.GetGenderType(playerTable["gender"].ToString()),
										Grade = Convert.ToInt32(playerTable["grade"].ToString()),
										subtopicId = "",
										Subject = Subject.GetSubjectType(playerTable["subject"].ToString())
									});
								} catch (Exception e) {
									OnError.Invoke("ProcessLoginResult, failed to add player: " + e.Message, new Hashtable(){{"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}});
								}
							}
						} else {
							OnError.Invoke("ProcessLoginResult, 'UserNames' is not an ArrayList", new Hashtable(){{"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}});
						}
					}


					// Records whether this session came from the anonymous path.
					PlayerPrefs.SetInt("syranex_skippedSignup", skipsignup ? 1 : 0);

					if(result.ContainsKey("termsConfirmed")) {
						int termsConfirmed;
						// A value that doesn't parse as an int, such as "true", leaves the stored
						// terms flag unchanged.
						if (int.TryParse(result["termsConfirmed"].ToString(), out termsConfirmed))
							PlayerPrefs.SetInt("syranex_termsAccepted", termsConfirmed);
					}

					// The subtopic save runs as a separate coroutine and receives
					// OnFinishedDownloadingAndSavingSubtopics. Login continues without waiting for
					// it, so LoginUserSuccess may fire before the subtopics are stored.
					if ((result.ContainsKey("subtopics")) &&
						(result["subtopics"] is ArrayList )) {
						
						//Save subtopic and ambient information
						StartCoroutine(SetupManager.Instance.SaveSubtopics(result["subtopics"] as ArrayList,
						                                                   result["subtopicNames"] as Hashtable,
						                                                   OnError,
						                                                   OnFinishedDownloadingAndSavingSubtopics));
					} else if (players.Count == 1) {
						// Missing subtopics count as an error only when there is exactly one
						// player; with zero or several players, no error is raised and
						// OnFinishedDownloadingAndSavingSubtopics is not started from here.
						OnError.Invoke("ProcessLoginResult, Subtopics missing.", new Hashtable(){{"www.text", rawresult.text != null ? rawresult.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", rawresult.error != null ? rawresult.error.Replace('"', '\'') : "rearesult.error is null"}});
					}

					//Save user
					string userId = result.ContainsKey("userId") && result["userId"] != null ? result["userId"].ToString() : "";
					
					//create the user object
					if (skipsignup) {

						//(1) --> "not registered"
						UserManager.Instance.SaveUser(userId, deviceId, deviceId, 1);

						// This is logged only for the anonymous path; the email path saves the
						// user silently.
						SyranexLog.write("User registered, id is " + userId, SyranexLogType.Debug);
					} else {
						UserManager.Instance.SaveUser(userId, email, password, 0);
					}

					//Save player
					foreach (Player player in players)
					{
						// Reassigns the final userId, which falls back to an empty string when the
						// response value is null.
						player.UserId = userId;

						// Each player is saved locally after the user record has been saved.
						UserManager.Instance.Save<Player>(player, true);
					}

					// Without a termsConfirmed value from the server, the terms count as accepted.
					if (!result.ContainsKey("termsConfirmed"))
						PlayerPrefs.SetInt("syranex_termsAccepted", 1);
					// Written after the players are saved. The next email login reads this key.
					PlayerPrefs.SetString("syranex_userId", userId);
					//store first Player Id
					if (players.Count == 0) {
						// No players clears the stored player id, so an id from an earlier account
						// doesn't linger.
						PlayerPrefs.SetString("syranex_playerId", "");				
					} else if (players.Count >= 1) {
						// The first player in response order becomes the active one.
						PlayerPrefs.SetString("syranex_playerId", players[0].id);
					}

					// Runs before PlayerPrefs.Save. The values are already set in memory, so reads
					// inside the callback see them; Save then writes them to disk.
					LoginUserSuccess.Invoke(players.Count); //Call number of players
					
					PlayerPrefs.Save();
					
					SyranexLog.write(string.Format("Logged in with user id: {0}, and player id: {1}", PlayerPrefs.GetString("syranex_userId"), PlayerPrefs.GetString("syranex_playerId")), SyranexLogType.Debug);
				}
			}
		}

		public void SignupUpdate(string email,
							     string password,
							     bool termsConfirmed,
								 Action<string> OnInfo,
							     Action<string, Hashtable> OnError,
							     Action UpdateUserSuccess) {
			// Turns the current anonymous user into a registered one with the given email and
			// password.
			StartCoroutine(this.UpdateUser(email, 
										   password,
	                                       termsConfirmed,
	                                       OnInfo,
									       OnError,
									       UpdateUserSuccess));
		}

		private IEnumerator UpdateUser(string email,
									   string password,
									   bool termsConfirmed,
									   Action<string> OnInfo,
									   Action<string, Hashtable> OnError,
									   Action UpdateUserSuccess) {
			if ((string.IsNullOrEmpty(email)) ||
				(string.IsNullOrEmpty(password)))  {
				OnInfo.Invoke("Email or password not set");
				yield break;
			}
			
			if(!CheckConnection()) {
				OnInfo.Invoke("Please check your internet connection.");
				yield break;
			}

			// The current user is updated before the request is built from it, so the request
			// carries the new credentials and the Registered status.
			User user = UserManager.Instance.GetCurrentUser();
			user.Email = email;
			user.Password = password;
			user.anonymous = User.RegistrationStatus.Registered;

			WWW www = UserManager.Instance.UpdateUser(user, termsConfirmed);
			
			yield return www;
			
			if(www.isDone)
			{
				SyranexLog.write(www.text, SyranexLogType.Debug);
				
				//Test if error
				if(!string.IsNullOrEmpty(www.error))
				{
					SyranexLog.write(www.error, SyranexLogType.Warning);

					Hashtable rawresult = Json.JsonDecode(www.text) as Hashtable;

					if ((rawresult == null) || ((!rawresult.ContainsKey("message")) || (string.IsNullOrEmpty(rawresult["message"].ToString()) )) ) {
						OnError.Invoke("UpdateUser, response error.", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
					} else if (rawresult.ContainsKey("message")) {
						OnInfo.Invoke(rawresult["message"].ToString());
					} else {
						OnError.Invoke("UpdateUser error", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
					}
				} else {
					user.Email = email;
					user.Password = password;
					user.anonymous = User.RegistrationStatus.Registered;

					// The updated user is saved locally only after the server accepts the change.
					UserManager.Instance.Save<User>(user, true);

					// Stores accepted terms as 1 on success, whatever termsConfirmed was.
					PlayerPrefs.SetInt("syranex_termsAccepted", 1);
					PlayerPrefs.Save();

					UpdateUserSuccess.Invoke();
				}
			}
		}
		
		
		/// <summary>
		/// An empty address is answered through OnInfo and ends the coroutine without a request.
		/// </summary>
		public IEnumerator ResetPassword(string emailResetText, 
			                             Action<string> OnInfo, 
			                             Action<string, Hashtable> OnError, 
			                             Action<string> ResetPasswordSuccess) {
			SyranexLog.write("ResetPassword called", SyranexLogType.Debug);
			
			if (string.IsNullOrEmpty(emailResetText))
			{
				OnInfo.Invoke("Email field cannot be empty");
			} else {

				if(!CheckConnection()) {
					OnInfo.Invoke("Please check your internet connection.");
					yield break;
                }

                WWW www = UserManager.Instance.SendResetPasswordEmail(emailResetText);
	            yield return www;
	            
	            if (www.isDone) {
	                if (!string.IsNullOrEmpty(www.error)) 
					{
	                    SyranexLog.write(www.error, SyranexLogType.Warning);
	                    
						Hashtable result = Json.JsonDecode(www.text) as Hashtable;

						if ((result == null) || ((!result.ContainsKey("message")) || (string.IsNullOrEmpty(result["message"].ToString()) )) ) {
							// A timeout is detected by a case-insensitive match on the error text,
							// so it can be told apart from other failures.
							if(www.error.ToLower().Contains("timed out")) {
							OnError.Invoke("ResetPassword, timed out.", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
							} else{
							OnError.Invoke("ResetPassword, response error.", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
							}

						} else if (result.ContainsKey("message")) {
							OnInfo.Invoke(result["message"].ToString());
						} else {
							OnError.Invoke("ResetPassword error", new Hashtable(){{"www.text", www.text != null ? www.text.Replace('"', '\'') : "rawresult.text is null"}, {"www.error", www.error != null ? www.error.Replace('"', '\'') : "rearesult.error is null"}});
						}
					} else {
						// Success ignores the body and always sends the same message.
						ResetPasswordSuccess.Invoke("Please check your email");
	                }
	            }
			}
		}

		/// <summary>
		/// returns false, if the user has skipped the signup by himself
		/// </summary>
		/// <returns><c>true</c>, if the user has signed up, <c>false</c> otherwise.</returns>
		public bool HasSignedUp() {
			User user = UserManager.Instance.GetCurrentUser();

			// Converts the enum to its underlying number, so this returns true exactly when that
			// number is zero, the value saved for email accounts.
			return !Convert.ToBoolean(user.anonymous);
		}
		
		public void AcceptTerms() {
			// Fire-and-forget: the caller gets no callback, and failures are only logged.
			StartCoroutine(AcceptTermsConfirmed());
		}

		private IEnumerator AcceptTermsConfirmed() {
			User user = UserManager.Instance.GetCurrentUser();
			
			// Sends the current user as a terms-acceptance request; the local terms pref is not
			// changed here.
			WWW www = UserManager.Instance.AcceptTerms(user);
			
			yield return www;
			
			if(www.isDone)
			{
				SyranexLog.write(www.text, SyranexLogType.Debug);
				
                //Test if error
				if(!string.IsNullOrEmpty(www.error)) {
					SyranexLog.write(www.error, SyranexLogType.Warning);
				}
			}
		}
	}
}
