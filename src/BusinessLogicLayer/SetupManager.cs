/*
 * Configures the local database and backend endpoint, downloads the question set for a subject and
 * grade, and stores it locally; it also builds requests for the settings, FAQ, health and
 * device-email endpoints. Setup sets the backend address and credentials used by later requests.
 * DownloadSubtopics fetches JSON and passes the decoded lists to SaveSubtopics, which writes them
 * on a background thread while a coroutine polls its progress. Completion is tracked in a static
 * flag and mirrored in PlayerPrefs under "syranex_baseSaved", which Start reads to restore the
 * flag in a later session.
 */
namespace Syranex.Sdk.BusinessLogicLayer
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Threading;

  using Syranex.Core;
  using Syranex.Core.Entities.DTO;
  using Syranex.Core.Entities.Questions;
  using Syranex.Core.Entities.Statistic;
  using Syranex.Core.JsonTools;
  using Syranex.Sdk.DataLayer;
  using Syranex.Sdk.Exceptions;
  using Syranex.Sdk.Network;
  using Syranex.Sdk.Util;

  using UnityEngine;

  public class SetupManager : AManager<SetupManager>
  {
    /// <summary>
    /// Shared by all instances. True once a full save has completed in this process or, via Start,
    /// in an earlier one. Read by IsDatabaseSaved.
    /// </summary>
    private static bool DatabaseSaved = false;
    /// <summary>
    /// Generation counter: each SaveSubtopics call increments it, and a run keeps working only
    /// while its own number still equals it, so a newer call makes older runs stop at their next
    /// check.
    /// </summary>
    private int _savingSubtopics = 0;

    public SetupManager()
    {
    }

    public void Start()
    {
      // The stored value is save progress: 4 means the last save finished, while values between 1
      // and 2 mean it stopped during the subtopic phase, so only 4 restores the flag.
      if (PlayerPrefs.GetFloat("syranex_baseSaved") >= 4f)
      {
        DatabaseSaved = true;
      }
    }

    /// <summary>
    /// Sets up the database and the backend the SDK talks to.
    /// </summary>
    /// <returns>Whether the database setup succeeded.</returns>
    public bool Setup(bool testServer, bool localHost, string dbPath, string skidosgamename, string skidosaccount, string skidospassword)
    {
      // The path is validated first because it is passed to DataContext.Setup below.
      if (string.IsNullOrEmpty(dbPath))
      {
        SyranexError.ThrowSyranexError(
          "dbPath is null",
          "check the SetupController parameters",
          new System.Diagnostics.StackTrace(),
          true);
      }

      bool success = DataContext.Instance.Setup(dbPath);

      // Credentials are checked only after the database setup, so the database is already set up
      // when a missing value is reported here.
      if (string.IsNullOrEmpty(skidosgamename) ||
        string.IsNullOrEmpty(skidosaccount) ||
        string.IsNullOrEmpty(skidospassword))
      {
        SyranexError.ThrowSyranexError(
          "skidosgamename, skidosaccount or skidospassword is null",
          "check the SetupController parameters",
          new System.Diagnostics.StackTrace(),
          true);
      }

      // testServer takes precedence over localHost; with both false the production address is
      // used.
      if (testServer)
      {
        Backend.SyranexBackendAddress = "https://apitest.backend.example/v1.8/test";
      }
      else if (localHost)
      {
        Backend.SyranexBackendAddress = "http://localhost:8080/";
      }
      else
      {
        // Syranex Production server
        Backend.SyranexBackendAddress = "https://api.backend.example/v1.9/production";
      }

      // Stored on Backend for later requests. They don't affect the return value, which reflects
      // only the database setup.
      Backend.SyranexGameName = skidosgamename;
      Backend.SyranexAccount = skidosaccount;
      Backend.SyranexPassword = skidospassword;

      return success;
    }

    /// <summary>
    /// Replaces the local question data with the given subtopics on a background thread while this
    /// coroutine polls every 0.1 seconds until the thread reaches status 4, ends, or is superseded.
    /// Status runs from 1 to 2 over subtopics, from 2 to 3 over templates and from 3 to 4 over
    /// questions, and 0 marks a failure.
    /// </summary>
    public IEnumerator SaveSubtopics(ArrayList subtopics,
                                     Hashtable subtopicnames,
                                    Action<string, object> OnError,
                                    Action OnFinishedDownloadingAndSavingSubtopics)
    {
      _savingSubtopics++;
      int threadNumber = _savingSubtopics;
      // Cleared up front so IsDatabaseSaved reports false while the old data is being replaced.
      DatabaseSaved = false;
      // Captured by the thread's delegate and read by the polling loop, so both sides share this
      // one variable.
      float saveStatus = 1f;

      Thread saveToDataContext = new Thread(delegate()
      {
        Thread.CurrentThread.IsBackground = true;
        try
        {
          // Deletion is skipped if a newer call has already started, leaving it to that run.
          if (threadNumber == _savingSubtopics)
          {
            DeleteOldItems();
          }

          SyranexLog.write("Old items deleted", SyranexLogType.Debug);

          List<Subtopic> subtopicList = new List<Subtopic>();

          foreach (object subtopicEntry in subtopics)
          {
            if (threadNumber == _savingSubtopics)
            {
              Subtopic subtopic = new Subtopic();
              // Each entry is expected to be a Hashtable; an entry of any other type reaches Init
              // as null.
              subtopic.Init(subtopicEntry as Hashtable);

              //check if subtopic name is assigned
              if (subtopicnames != null && subtopicnames.ContainsKey(subtopic.subtopic.englishName))
              {
                // Localised names are looked up by English name for both the subtopic and its
                // operation. Names missing from the table keep whatever Init set.
                SyranexLog.write(subtopicnames[subtopic.subtopic.englishName].ToString(), SyranexLogType.Verbose);
                subtopic.subtopic.localisedName = subtopicnames[subtopic.subtopic.englishName].ToString();
              }

              if (subtopicnames != null && subtopicnames.ContainsKey(subtopic.operation.englishName))
              {
                SyranexLog.write(subtopicnames[subtopic.operation.englishName].ToString(), SyranexLogType.Verbose);
                subtopic.operation.localisedName = subtopicnames[subtopic.operation.englishName].ToString();
              }

              subtopicList.Add(subtopic);
            }
          }

          float index = 1;

          List<Template[]> templatesList = new List<Template[]>();
          List<QuestionDTO[]> questionsList = new List<QuestionDTO[]>();

          foreach (Subtopic subtopic in subtopicList)
          {
            // The divisor is the input count. Example with 4 subtopics: index 1 to 4 gives 0.25,
            // 0.5, 0.75 and 1, so status goes 1.25, 1.5, 1.75 and then 1.99, staying below 2 until
            // the phase ends.
            float saveBeginning = index / subtopics.Count;
            if (saveBeginning < 1f)
            {
              saveStatus = 1f + saveBeginning;
            }
            else
            {
              saveStatus = 1.99f;
            }

            index = index + 1;

            if (threadNumber == _savingSubtopics)
            {
              // Templates and questions are detached so the subtopic is saved without them. They
              // are kept in parallel lists and written afterwards in their own batched phases.
              templatesList.Add(subtopic.templates);
              questionsList.Add(subtopic.qList);

              subtopic.templates = null;
              subtopic.qList = null;
              DataContext.Instance.Save(subtopic, true);
            }
          }

          SyranexLog.write("Subtopics saved", SyranexLogType.Debug);
          saveStatus = 2f;
          index = 0;

          foreach (Template[] templates in templatesList)
          {
            // Here index starts at 0, so with 4 entries status goes 2.0, 2.25, 2.5 and 2.75 before
            // it is set to 3 after the loop.
            float saveBeginning = index / templatesList.Count;
            if (saveBeginning < 1f)
            {
              saveStatus = 2f + saveBeginning;
            }
            else
            {
              saveStatus = 2.99f;
            }

            index = index + 1;

            if (threadNumber == _savingSubtopics)
            {
              DataContext.Instance.SaveBatch(templates, true);
            }
          }

          SyranexLog.write("Templates saved", SyranexLogType.Debug);
          saveStatus = 3f;
          index = 0;

          foreach (QuestionDTO[] questions in questionsList)
          {
            // Same scheme as the template phase, moving status from 3 toward 4.
            float saveBeginning = index / questionsList.Count;
            if (saveBeginning < 1f)
            {
              saveStatus = 3f + saveBeginning;
            }
            else
            {
              saveStatus = 3.99f;
            }

            index = index + 1;

            if (threadNumber == _savingSubtopics)
            {
              DataContext.Instance.SaveBatch(questions, true);
            }
          }

          SyranexLog.write("Questions saved", SyranexLogType.Debug);
          saveStatus = 4f;
        }

        catch (Exception x)
        {
          // Any exception, including a null subtopics list failing at the first foreach, ends the
          // thread with status 0, which the coroutine reports through OnError.
          saveStatus = 0f;
          SyranexLog.write(string.Format("{0} {1} {2}", x.Message, x.InnerException, x.StackTrace), SyranexLogType.Debug);
        }
      });

      saveToDataContext.Start();

      // Exits when the save finishes, when the thread ends (for instance after an exception), or
      // when a newer call has taken over.
      while (saveStatus < 4f && saveToDataContext.IsAlive && threadNumber == _savingSubtopics)
      {
        // Only the subtopic phase is written to PlayerPrefs, so the stored value stays below 2
        // until the final 4 is written below.
        if (saveStatus < 2f)
        {
          PlayerPrefs.SetFloat("syranex_baseSaved", saveStatus);
        }
        yield return new WaitForSeconds(0.1f);
      }

      // A failed save is reported here, on the caller's thread.
      if (saveStatus == 0f)
      {
        OnError("Error saving subtopics", subtopicnames);
      }

      // A superseded run leaves the flag and the stored value to the newer run. Only a finished
      // current run stores 4 and calls PlayerPrefs.Save.
      if (saveStatus >= 4f && threadNumber == _savingSubtopics)
      {
        SyranexLog.write("templates and questions saved", SyranexLogType.Debug);
        DatabaseSaved = true;
        PlayerPrefs.SetFloat("syranex_baseSaved", 4f);
        PlayerPrefs.Save();
      }

      SyranexLog.write(PlayerPrefs.GetFloat("syranex_baseSaved").ToString(), SyranexLogType.Debug);
      // Yielding a plain value makes Unity wait one frame. The finished callback then runs on
      // every path out of the loop, including failure and supersession.
      yield return saveStatus;
      OnFinishedDownloadingAndSavingSubtopics();
    }

    /// <summary>
    /// Clears each stored entity type that a new question set replaces, including statistics and
    /// summaries, before the new subtopics are written.
    /// </summary>
    private void DeleteOldItems()
    {
      DataContext.Instance.RemoveAllType<QuestionDTO>();
      DataContext.Instance.RemoveAllType<Subtopic>();
      DataContext.Instance.RemoveAllType<SubtopicName>();
      DataContext.Instance.RemoveAllType<Template>();
      DataContext.Instance.RemoveAllType<SubtopicStatistic>();
      DataContext.Instance.RemoveAllType<SubtopicSummary>();
      DataContext.Instance.RemoveAllType<Summary>();
      DataContext.Instance.RemoveAllType<StatItem>();
      DataContext.Instance.RemoveAllType<LevelRange>();
    }

    /// <summary>
    /// Downloads the subtopics and the localisation.
    /// </summary>
    /// <param name="caller">The caller, you can use "this" in most MonoBehaviour classes.</param>
    /// <param name="subject">The subject which subtopics should be download.</param>
    /// <param name="grade">The grade which subtopics should be download.</param>
    /// <param name="CheckConnection">The function to check the internet connection.</param>
    /// <param name="OnInfo">The handler which can be used to display an information.</param>
    /// <param name="OnError">The handler which can be used to handle any errors.</param>
    /// <param name="OnFinishedDownloadingAndSavingSubtopics">The handler which will be run at the end of this method.</param>
    public IEnumerator DownloadSubtopics(
      MonoBehaviour caller,
      Subject.SubjectType subject, int grade,
      Func<bool> CheckConnection,
      Action<string> OnInfo,
      Action<string, object> OnError,
      Action OnFinishedDownloadingAndSavingSubtopics)
    {
      // Without a connection only OnInfo is called. The finished callback is reached only through
      // SaveSubtopics, so neither this branch nor the error branches invoke it.
      if (CheckConnection())
      {
        // The request language comes from the device's system language. subtopicId is left unset
        // and appears only in the debug log.
        GetQuestionsDTO dto = new GetQuestionsDTO()
        {
          language = Constants.GetLanguage(Application.systemLanguage.ToString()),
          subject = Subject.GetStringFromSubjectType(subject),
          grade = grade
        };

        Hashtable queryParams = new JsonHelper().ToHashtable(dto);
        Debug.Log("language: " + dto.language + " subject: " + dto.subject + " grade: " + dto.grade + " subtopicID: " + dto.subtopicId);
        WWW rawresult = ExecuteRequest("question", queryParams);

        rawresult.threadPriority = UnityEngine.ThreadPriority.Normal;

        // Yielding the WWW suspends the coroutine until the request completes.
        yield return rawresult;

        if (rawresult.isDone)
        {
          if (string.IsNullOrEmpty(rawresult.error))
          {
            SyranexLog.write(rawresult.text, SyranexLogType.Debug);
            Hashtable resultHash = Json.JsonDecode(rawresult.text) as Hashtable;
            // Yielding the nested enumerator runs SaveSubtopics to its end before this coroutine
            // continues.
            yield return SaveSubtopics(resultHash["subtopics"] as ArrayList, resultHash["subtopicNames"] as Hashtable, OnError, OnFinishedDownloadingAndSavingSubtopics);
          }
          else
          {
            SyranexLog.write(rawresult.error, SyranexLogType.Debug);
            // On an HTTP error the body is still decoded to look for a server-supplied message to
            // pass to OnError.
            Hashtable dtoHash = Json.JsonDecode(rawresult.text) as Hashtable;

            if (dtoHash == null || !dtoHash.ContainsKey("message") || string.IsNullOrEmpty(dtoHash["message"].ToString()))
            {
              // Without a usable message, OnError gets a generic text plus the raw body and error,
              // with double quotes replaced by single quotes.
              OnError("Download Subtopics error, response error."
                  , new Hashtable()
                    {
                                {"www.text"         , rawresult.text    != null? rawresult.text     .Replace('"', '\'') : "rawresult.text is null"  },
                                {"www.error"        , rawresult.error   != null? rawresult.error    .Replace('"', '\'') : "rearesult.error is null" }
                    }
                  );
              SyranexLog.write("Download Subtopics error, response error: " + (rawresult.text != null ? rawresult.text.Replace('"', '\'') : "www.text is null") + " ;; " + (rawresult.error != null ? rawresult.error.Replace('"', '\'') : "www.error is null"), SyranexLogType.Warning);
            }
            else
            {
              SyranexLog.write("Download Subtopics error: " + ((dtoHash != null && dtoHash.ContainsKey("message")) ? dtoHash["message"].ToString() : "Download Subtopics error, dto is null or does not contain message") + " :: " + (rawresult.text != null ? rawresult.text.Replace('"', '\'') : "www.text is null") + " ;; " + (rawresult.error != null ? rawresult.error.Replace('"', '\'') : "www.error is null"), SyranexLogType.Warning);

              OnError((dtoHash != null && dtoHash.ContainsKey("message")) ? dtoHash["message"].ToString() : "Download Subtopics error, dto is null or does not contain message"
                  , new Hashtable()
                    {
                                {"www.text"         , rawresult.text    != null? rawresult.text     .Replace('"', '\'') : "rawresult.text is null"  },
                                {"www.error"        , rawresult.error   != null? rawresult.error    .Replace('"', '\'') : "rearesult.error is null" }
                    }
                  );
            }
          }
        }
        else
        {
          OnError(
            "Downloading Subtopics error",
            new Hashtable()
            {
                        {"Error"            , "www.isDone == false"                                                                         }
            }
            );
        }
      }
      else
      {
        OnInfo("Please check your internet connection.");
      }
    }

    /// <summary>
    /// Determines whether the databse is setup.
    /// </summary>
    /// <returns>
    ///   <c>true</c> if [is database saved]; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsDatabaseSaved()
    {
      // True after a completed save, or when Start found a stored value of 4.
      return DatabaseSaved;
    }

    /// <summary>
    /// Resets the database saved.
    /// </summary>
    public static void ResetDatabaseSaved()
    {
      // Clears only the in-memory flag. The PlayerPrefs value is left in place, so Start would set
      // the flag again if that value is 4.
      DatabaseSaved = false;
    }

    /// <summary>
    /// Downloads the asset bundle.
    /// </summary>
    /// <param name="eventType">Type of the event.</param>
    /// <param name="playerId">The player identifier.</param>
    /// <param name="userId">The user identifier.</param>
    /// <param name="deviceId">The device identifier.</param>
    /// <param name="deviceModel">The device model.</param>
    /// <param name="timeZone">The time zone.</param>
    /// <param name="langugage">The langugage.</param>
    /// <param name="osVersion">The os version.</param>
    /// <param name="orientation">The orientation.</param>
    /// <param name="gameName">Name of the game.</param>
    /// <param name="grade">The grade.</param>
    internal WWW DownloadAssetBundle(string eventType, string playerId, string userId, string deviceId, string deviceModel,
                                     int timeZone, string langugage, string osVersion, string orientation, string gameName, int grade)
    {
      // All values are sent as query parameters. The request is returned without waiting, so the
      // caller yields on it.
      Hashtable queryparams = new Hashtable();
      queryparams.Add("eventType", eventType);
      queryparams.Add("playerId", playerId);
      queryparams.Add("grade", grade.ToString());
      queryparams.Add("userId", userId);
      queryparams.Add("deviceId", deviceId);
      queryparams.Add("deviceModel", deviceModel);
      queryparams.Add("timeZone", timeZone);
      queryparams.Add("language", langugage);
      queryparams.Add("OSVersion", osVersion);
      queryparams.Add("orientation", orientation);
      queryparams.Add("gameName", gameName);

      WWW result = ExecuteRequest("settings/getAssetsBundle", queryparams);
      return result;
    }

    /// <summary>
    /// Gets the Frequently Asked Questions.
    /// </summary>
    internal WWW DownloadFAQ()
    {
      Hashtable queryparams = new Hashtable();

      WWW result = ExecuteRequest("settings/getFaq", queryparams);
      return result;
    }

    internal WWW GetScreenData(string gameId, bool homeScreen = true)
    {
      Hashtable queryparams = new Hashtable();
      WWW result = null;
      // gameId is appended to the path instead of being passed in queryparams, which stays empty.
      // homeScreen picks between the home screen and user flow endpoints.
      if (!homeScreen)
      {
        result = ExecuteRequest("settings/userflows?gameId=" + gameId, queryparams, null, false);
      }
      else
      {
        result = ExecuteRequest("settings/apphomescreens?gameId=" + gameId, queryparams, null, false);
      }
      return result;
    }

    internal WWW CheckConnectivity()
    {

      Hashtable queryparams = new Hashtable();
      // Uses an empty parameter set and the same extra arguments as GetScreenData.
      WWW result = ExecuteRequest("health", queryparams, null, false);
      return result;
    }

    /// <summary>
    /// Gets the device email.
    /// </summary>
    /// <param name="deviceId">The device identifier.</param>
    internal WWW DeviceEmail(string deviceId)
    {

      Hashtable queryparams = new Hashtable();
      queryparams.Add("deviceId", deviceId);
      WWW result = ExecuteRequest("user/device-email", queryparams);
      return result;
    }
  }
}
