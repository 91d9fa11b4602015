/*
 * Records answered questions as statistics and reads them back as operation, level, star and
 * summary data for the UI. SaveStatisticItem builds a StatItem, stores it locally and starts a
 * coroutine that posts it to the backend and re-saves the subtopics the server returns.
 * DownloadSubtopicStatistic fetches the player's summary and writes it to the local store on a
 * background thread. The read methods (GetOperations, GetLevels, GetHigherGradeLevels and others)
 * query the local DataContext and combine its content with stored statistics. The static send
 * counter is what ties the two network coroutines together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;
using Syranex.Core.Entities.Questions;
using Syranex.Core.Entities.Statistic;
using Syranex.Core.JsonTools;
using Syranex.Sdk.DataLayer;
using Syranex.Sdk.Network;
using Syranex.Sdk.Util;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace Syranex.Sdk.BusinessLogicLayer
{
	//- Save data (statistics) on server + local DB if server is unreachable.
	//- Overwrite local statistic with data returned from server.
	public class StatisticManager : AManager<StatisticManager>
	{
		/// <summary>
		/// Number of stat uploads still in flight: raised when SendStatAndUpdateQuestions starts
		/// and lowered on each of its exit paths, so DownloadSubtopicStatistic can wait until
		/// pending uploads finish before asking the server for totals.
		/// </summary>
		static public int SENDING_STATS_COUNT = 0;

		public StatisticManager ()
		{

		}


		/// <summary>
		/// answerTimes must not be null, because its Count is read even when subquestionAnswers is
		/// null; currentQuestion and the current player must also be set.
		/// </summary>
		public void SaveStatisticItem (MonoBehaviour caller, string playerId, bool correct, Question currentQuestion,
			List<int> subquestionAnswers, List<float> answerTimes, int attempts)
		{
			// The id is the hash code of a fresh Guid rendered as a decimal string, such as
			// "-193847561", not the Guid text itself.
			string id = Guid.NewGuid().GetHashCode().ToString();
			List<SubquestionStatItem> sqsStatsList = null;
			int qnum = 0;//subquestion number
			if (subquestionAnswers != null)
			{

				sqsStatsList = new List<SubquestionStatItem>();

				foreach (var answer in subquestionAnswers)
				{
					int correctAnswer = 0;
					// When sqList is shorter than the answer list, correctAnswer stays 0 for the
					// extra answers.
					if (currentQuestion.sqList.Count > qnum)
					{
						//If the subquestion is a tutorial, the correct answer might not be in the sqList
						correctAnswer = currentQuestion.sqList[qnum].answer;//Correct answer for the question
					}
					float subtime = 0;
					// A missing time for a subquestion is recorded as 0 rather than throwing.
					if (qnum < answerTimes.Count)
					{
						subtime = answerTimes[qnum];
					}
					sqsStatsList.Add(new SubquestionStatItem()
					{
						qnum = qnum,
						useranswer = answer,
						answer = correctAnswer,
						answertime = subtime
					});
					qnum++;
				}
			}

			float timespent = 0;
			// After the loop qnum equals the number of subquestion answers, so the entry just past
			// them is taken as the whole question's time. For example, 3 answers and times [2.1,
			// 3.0, 1.4, 6.5] give 6.5; with no subquestions answerTimes[0] is used.
			if (qnum < answerTimes.Count)
			{
				timespent = answerTimes[qnum];//time spent on question.
			}

			var player = AManager<PlayerManager>.Instance.GetCurrentPlayer();

			var statItem = new StatItem()
			{
				game = Network.Backend.SyranexGameName,
				id = id,
				attempts = attempts,
				answer = Convert.ToInt32(correct),
				date = DateTime.UtcNow.ToUnixTimestamp(),
				playerId = playerId,
				mode = "practice",
				questionId = currentQuestion.id,
				subject = Syranex.Core.Subject.GetStringFromSubjectType(player.Subject),
				subtopicId = currentQuestion.subtopicId,
				grade = player.Grade,
				subquestions = sqsStatsList == null ? null : sqsStatsList.ToArray(),
				answertime = timespent,
				hasBeenSaved = false,
        platform = SystemInfo.operatingSystem
			};

			// The item is stored locally before the upload starts, so a copy stays in the local DB
			// if the request fails.
			AManager<StatisticManager>.Instance.Save(statItem);
			caller.StartCoroutine(SendStatAndUpdateQuestions(statItem));
		}

		/// <summary>
		/// Sends a one-item list to the "stats" endpoint and, on success, cleans up the local copy
		/// and stores the subtopics the server sends back.
		/// </summary>
		internal IEnumerator SendStatAndUpdateQuestions (StatItem statItem)
		{
			SENDING_STATS_COUNT++;
			var statsList = new List<StatItem>() { statItem };

			WWW www = null;
			// A failure while building the request ends the coroutine early, so the counter has to
			// be lowered here as well.
			try
			{
				var statisticArraylist = helper.ToArrayList(statsList);

				www = ExecuteRequest<ArrayList>("stats", statisticArraylist, "", true);
			}
			catch (Exception e)
			{
				SENDING_STATS_COUNT--;
				SyranexLog.write(e.Message + " " + e.StackTrace, SyranexLogType.Debug);
				yield break;
			}
			// Suspends the coroutine until the request finishes.
			yield return www;

			try
			{
				if (www.isDone && string.IsNullOrEmpty(www.error))
				{
					//Statistic saved successfully, mark all as OK.
					SyranexLog.write(www.text, SyranexLogType.Debug);
					int cnt = 0;
					foreach (StatItem stat in statsList)
					{
						// Correct answers (answer 1) are deleted locally once the server has them;
						// incorrect ones stay in the DB but are flagged as saved.
						if (stat.answer > 0)
						{
							cnt++;
							DataContext.Instance.RemoveObject(stat);
						}
						else
						{
							stat.hasBeenSaved = true;
							Save<StatItem>(stat);
						}
					}

					SyranexLog.write("Statistic removed, count = " + cnt, SyranexLogType.Debug);

					// The response body is a JSON array of subtopic objects; each becomes a
					// SubtopicDTO whose questions are re-saved under that subtopic.
					ArrayList subArr = Json.JsonDecode(www.text) as ArrayList;//this is the result
					SyranexLog.write(www.text, SyranexLogType.Debug);
					List<SubtopicDTO> ansList = new List<SubtopicDTO>();
					foreach (var a in subArr)
					{
						SubtopicDTO dto = new SubtopicDTO();
						dto.Init(a as Hashtable);
						ansList.Add(dto);
					}
					UpdateQuestions(ansList);
					// The counter is lowered only after the returned subtopics are stored, so a
					// waiting download sees those updates.
					SENDING_STATS_COUNT--;


				}
				else
				{
					//Request has failed, or was not successful
					SENDING_STATS_COUNT--;
					SyranexLog.write(www.text + " " + www.error, SyranexLogType.Debug);
				}
			}
			catch (Exception e)
			{
				SENDING_STATS_COUNT--;
				SyranexLog.write(e.Message + " " + e.StackTrace, SyranexLogType.Debug);
			}
		}



		///Used to update subtopics on the client as they may be corrected by the backend algorithm.
		private void UpdateQuestions (List<SubtopicDTO> newSubtopics)
		{
			// Each question is re-tagged with the id of the subtopic that contains it in the
			// response before being saved, which moves it if the server regrouped it.
			foreach (var subtopic in newSubtopics)
			{
				foreach (var question in subtopic.qList)
				{
					question.subtopicId = subtopic.id;
					Syranex.Sdk.DataLayer.DataContext.Instance.Save(question, false);
				}
			}
		}

		/// <summary>
		/// Downloads the statistic summary for the player and stores it locally.
		/// </summary>
		public IEnumerator DownloadSubtopicStatistic (Player player)
		{
			//Defor awaiting statistic DB updates
			Syranex.Core.Subject.SubjectType subject = player.Subject;
			// Polls every 0.2 s for at most 5 s (about 25 checks) while uploads are pending, then
			// continues regardless.
			float timeForRequest = 0;
			while (SENDING_STATS_COUNT > 0 && timeForRequest < 5)
			{
				timeForRequest += 0.2f;
				yield return new WaitForSeconds(0.2f);
			}

			// The player is captured by the coroutine, so fields read after the yields reflect any
			// later changes to that object.
			GetSubtopicStatisticDTO dto = new GetSubtopicStatisticDTO() { playerId = player.id, subject = Syranex.Core.Subject.GetStringFromSubjectType(player.Subject) };
			var hs = new JsonHelper().ToHashtable(dto);
			var www = ExecuteRequest<Hashtable>("stats/getstat", hs, "", true);
			yield return www;

			if (www.isDone && string.IsNullOrEmpty(www.error))
			{
				// The subject was read before the wait; if the player switched subject since then,
				// the response is dropped.
				if (subject == player.Subject)
				{
					var wwwText = www.text;
					SyranexLog.write(wwwText, SyranexLogType.Debug);
					// PlayerPrefs is read here and written after the thread ends, so the
					// background thread only sees a copied value.
					var saveSyranexStats = PlayerPrefs.GetInt("syranex_statsSaved");
					var savedOk = true;
					// JSON parsing and DB writes run on a background thread; savedOk is shared
					// with the lambda and tells the coroutine whether the thread failed.
					Thread thread = new Thread(() =>
						{
							Thread.CurrentThread.IsBackground = true;

							try
							{
								SyranexLog.write(wwwText);
								Hashtable result = Json.JsonDecode(wwwText) as Hashtable;
								StatisticSummaryDTO summaryDTO = new StatisticSummaryDTO();
								summaryDTO.Init(result);
								if (summaryDTO != null && summaryDTO.Summary != null)
								{
									foreach (var sum in summaryDTO.Summary)
									{
										int grade = sum.Grade;

										//When saveSyranexStats==1 we have a player who has stats from before.
										//When saveSyranexStats==0 we have a new player with new stats.
										if(saveSyranexStats == 1)
										{
											var oldSummaries = DataContext.Instance.Get<Summary>(x => x.Grade==grade && x.PlayerId == player.id);
											foreach (var oldSummary in oldSummaries)
											{
											    DataContext.Instance.RemoveObject(oldSummary);	
											}
										}

										// Weekly, Subjects and Operations come from the top-level
										// DTO, so every grade's Summary carries the same copies of
										// them.
										Syranex.Core.Entities.Statistic.Summary s = new Syranex.Core.Entities.Statistic.Summary()
										{
											Grade = sum.Grade,
											QuestionsAnswered = sum.AnswersCount,
											CorrectPercent = sum.CorrectAnswersPercent,
											FirstAttemptPercent = sum.FirstAttemptPercent,
											PlayerId = player.id,
											id = Guid.NewGuid().ToString(),
											Weekly = summaryDTO.Weekly == null ? null : summaryDTO.Weekly.ToArray(),
											Subjects = summaryDTO.Subjects,
											Operations = summaryDTO.Operations
										};
										if (saveSyranexStats == 1)
										{
											var oldSubtopicStats = DataContext.Instance
												.Get<SubtopicStatistic>(x => x.Grade == grade && x.PlayerId == player.id).ToList();
											foreach (var oldSub in oldSubtopicStats)
											{
												DataContext.Instance.RemoveObject(oldSub);
											}
										}

										DataContext.Instance.Save(s);
									}
								}
							}
							catch (Exception e)
							{
								savedOk = false;
								SyranexLog.write(e);
							}
						});
					// The coroutine checks IsAlive every 0.2 s instead of blocking the main thread
					// with Join.
					thread.Start();
					if (thread != null)
					{
						while (thread.IsAlive)
						{
							yield return new WaitForSeconds(0.2f);
						}
					}
					// The flag becomes 1 only after a run without exceptions; from then on, later
					// downloads delete older rows before saving.
					if (savedOk)
					{
						PlayerPrefs.SetInt("syranex_statsSaved", 1);
					}
				}
			}
			else if (www.isDone && !string.IsNullOrEmpty(www.error))
			{
				SyranexLog.write("Could not update stats: " + www.error, SyranexLogType.Warning);
			}
		}

		/*
		 * Returns an array of operations containing operation names and activities, eg. + 
		 */
		public List<Syranex.Core.Operation> GetOperations (bool includeStats, Player player)
		{
			// Keeps the first subtopic for each distinct localised operation name and orders the
			// results by that subtopic's stOrder. LevelsTotal -1 marks an operation that has no
			// statistics attached.
			var topics = new List<Syranex.Core.Operation>(Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>()
				.GroupBy(x => x.operation.localisedName).Select(group => group.First())
				.OrderBy(x => x.operation.stOrder).Select(x => new Syranex.Core.Operation()
				{
					LocalisedName = x.operation.localisedName,
					EnglishName = x.operation.englishName,
					LevelsCovered = 0,
					LevelsTotal = -1
				}));

			if (includeStats)
			{
				var pid = player.id;
				var grade = player.Grade;

				var summary = GetSummary(pid, grade);
				if (summary != null)
				{
					for (int i = 0; i < topics.Count; i++)
					{
						var topicName = topics[i].EnglishName;
						if (summary.Operations != null)
						{
							// Summary operations are matched by English name, not by the localised
							// name used for grouping above.
							var operation = summary.Operations.FirstOrDefault(x => x.EnglishName == topicName);
							if (operation != null)
							{
								var levelCount = operation.TotalLevelsCount;
								var actualLevel = operation.LevelsCovered;
								// A new Operation replaces the list entry rather than being
								// changed in place.
								topics[i] = new Syranex.Core.Operation { LocalisedName = topics[i].LocalisedName, EnglishName = topics[i].EnglishName, LevelsCovered = actualLevel, LevelsTotal = levelCount };
							}
						}
					}
				}
			}

			return topics;
		}

		/// <summary>
		/// Gets the level count for operation.
		/// </summary>
		/// <returns>The level count for operation.</returns>
		/// <param name="operationname">Operationname.</param>
		public int GetLevelCountForOperation(string operationname, int grade)
		{
			// Counts distinct positive levels among non-tutorial subtopics of the operation. For
			// example, subtopics at levels 1, 1, 2 and 3 give 3.
			return Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>(x => x.operation.localisedName == operationname && x.level> 0 && x.tutorial == false).OrderBy(x => x.level).GroupBy(x => x.level).Count();
		}

		/// <summary>
		/// Gets the levels for an operation.
		/// </summary>
		/// <returns>The levels.</returns>
		/// <param name="operationname">Operationname.</param>
		public List<Syranex.Core.Level> GetLevels(string operationname, Player player, bool includeStats, bool levelUnlock, int playerLevel)
		{
			var playerId = player.id;
			// One Level per distinct positive non-tutorial level, in ascending order.
			var levels = new List<Syranex.Core.Level>(Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>(x => x.operation.localisedName == operationname && x.level > 0 && x.tutorial == false).OrderBy(x => x.level).GroupBy(x => x.level).Select(group => group.First()).OrderBy(x => x.level).Select(x => new Syranex.Core.Level() { LevelNumber = x.level, Interactable = true }));
			var listedLevels = new List<Syranex.Core.Level>();
			bool canAbsolutelyUnlockThisLevel = true;
			for (int i = 0; i < levels.Count; i++)
			{
				var levelNumber = levels[i].LevelNumber;
				// This query has no tutorial filter, so tutorial subtopics at the same level
				// appear in the level's subtopic list.
				var subtopicArray = Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>(x => x.level == levelNumber && x.operation.localisedName == operationname).OrderBy(x => x.subtopic.stOrder).ToList();
				List<SubtopicStatistic> subtopicStats = subtopicArray.Select(x => new SubtopicStatistic() { LocalisedName = x.subtopic.localisedName, EnglishName = x.subtopic.englishName, PlayerId = playerId, Id = x.id }).ToList();

				int unlockedSubtopics = 0;
				double allSubtopicsPercentage = 0;
				if (includeStats)
				{

					// Stored stats are looked up for the player only and then matched by English
					// subtopic name.
					var storedStats = Syranex.Sdk.DataLayer.DataContext.Instance.Get<SubtopicStatistic>(x => x.PlayerId == playerId).ToArray();

					//Unless statistic is included, we don't care about extra subtopic stats (playerspecific)
					if (storedStats != null && storedStats.Length > 0)
					{
						foreach (var subtopic in subtopicStats)
						{
							var topicName = subtopic.EnglishName;

							var storedStat = storedStats.FirstOrDefault(x => x.EnglishName == topicName);
							if (storedStat != null)
							{
								subtopic.AnswersCount = storedStat.AnswersCount;
								subtopic.CorrectAnswersPercent = storedStat.CorrectAnswersPercent;
							}
						}

						foreach (var subtopic in subtopicStats)
						{
							// A subtopic adds to the stars only after at least 10 answers; its
							// percentage is then added to the running total.
							if (subtopic.AnswersCount >= 10)
							{
								unlockedSubtopics++;
								allSubtopicsPercentage += subtopic.CorrectAnswersPercent;
							}
						}
					}
				}
				// This is the average over qualifying subtopics. For example, 90 and 70 give 80,
				// which is 3 stars; 65 gives 2 stars; 40 gives 1 star. With no qualifying
				// subtopic, 0/0 is NaN, every comparison below is false, and stars stay 0.
				double starPercentage = allSubtopicsPercentage / unlockedSubtopics;
				//udregning af stjerner her
				int stars = 0;
				if (starPercentage >= 80)
				{
					stars = 3;
				}
				else if (starPercentage >= 60)
				{
					stars = 2;
				}
				else if (unlockedSubtopics > 0)
				{
					stars = 1;
				}

				// The first level is always listed. With levelUnlock, each later level is listed
				// only when playerLevel exceeds the previous level's number.
				if (!levelUnlock || canAbsolutelyUnlockThisLevel)
				{
					listedLevels.Add(new Syranex.Core.Level() { LevelNumber = levels[i].LevelNumber, SubtopicStats = subtopicStats, Stars = stars, Interactable = levels[i].Interactable });
				}

				if (levelUnlock == true)
				{
					// Example: with playerLevel 3 and levels 1 to 5, levels 1, 2 and 3 are listed,
					// and levels 4 and 5 are not.
					if (playerLevel > levelNumber)
					{
						canAbsolutelyUnlockThisLevel = true;
					}
					else
					{
						canAbsolutelyUnlockThisLevel = false;
					}
				}
			}
			return listedLevels;
		}

		public void MarkAllQuestionsBeforeLevelAsSeen (int level, int questionsSeen, Player player)
		{ 
			// Levels below 1 or a null player leave the data unchanged.
			if (level < 1 || player == null)
			{
				return;
			}

			//Ensure all following levels are unlocked when all questions from aboves levels are seen
			List<QuestionDTO> modifiedQuestions = new List<QuestionDTO>();
			//If level== 2 we don't wish to mark the rest of the first level as seen.
			if (level > 1)
			{
				// Takes every non-tutorial subtopic below the given level, across all operations.
				var allLesserLevels = Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>(x => x.level < level && x.tutorial == false).ToList();
				for (int l = 0; l < allLesserLevels.Count; l++)
				{
					var lesserLevelQuestions = Syranex.Sdk.DataLayer.DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == allLesserLevels[l].id).ToList();
					for (int k = 0; k < lesserLevelQuestions.Count; k++)
					{
						if(lesserLevelQuestions[k].GetPlayerIds == null)
						{
							lesserLevelQuestions[k].GetPlayerIds = new List<string>();
						}
						if (!lesserLevelQuestions[k].GetPlayerIds.Contains(player.id))
						{
							lesserLevelQuestions[k].GetPlayerIds.Add(player.id);
						}
					}
					// All lower-level questions are saved again, including ones that already
					// listed the player.
					modifiedQuestions.AddRange(lesserLevelQuestions);
				}
			}
			// Takes the first non-tutorial subtopic at this level from any operation; that
			// subtopic must exist, because its id is read next.
			Subtopic currentLevelSubtopic = Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>(x => x.level == level && x.tutorial == false).FirstOrDefault();
			string currentSubtopicId = currentLevelSubtopic.id;
			var currentLevelQuestions = Syranex.Sdk.DataLayer.DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == currentSubtopicId).ToList();
			// Marks at most questionsSeen questions of the current level in stored order. For
			// example, level 3 with questionsSeen 2 marks every question in levels 1 and 2 plus
			// the first two of level 3.
			for (int k = 0; k < questionsSeen && k < currentLevelQuestions.Count; k++)
			{
				if(currentLevelQuestions[k].GetPlayerIds == null)
				{
					currentLevelQuestions[k].GetPlayerIds = new List<string>();
				}
				if(!currentLevelQuestions[k].GetPlayerIds.Contains(player.id))
				{
				
					currentLevelQuestions[k].GetPlayerIds.Add(player.id);
					modifiedQuestions.Add(currentLevelQuestions[k]);
				}
				else
				{
					UnityEngine.Debug.Log("MarkAllQuestionsBeforeLevelAsSeen - Player has already seen question: " + currentLevelQuestions[k].id);
				}
			}

			if (modifiedQuestions.Count > 0)
			{
				// Every change is written in one batch call, and only when something was
				// collected.
				Syranex.Sdk.DataLayer.DataContext.Instance.SaveBatch(modifiedQuestions);
			}
		}

		/// <summary>
		/// Gets the lower grade levels.
		/// </summary>
		/// <returns>The lower grade levels.</returns>
		/// <param name="grade">Grade.</param>
		/// <param name="operation">Operation.</param>
		public List<Syranex.Core.LevelRange> GetLowerGradeLevels(int grade, string operation)
		{
			// Returns stored ranges from lower grades, lowest grade first, and an empty list when
			// none exist.
			return Syranex.Sdk.DataLayer.DataContext.Instance.Get<LevelRange>(x => x.Grade < grade && x.Operation == operation).OrderBy(x => x.Grade).ToList();
		} 

		/// <summary>
		/// Gets the higher grade levels which have already been unlocked this grade.
		/// </summary>
		/// <returns>The higher grade levels.</returns>
		/// <param name="grade">Grade.</param>
		/// <param name="operation">Operation.</param>
		public List<Syranex.Core.LevelRange> GetHigherGradeLevels(int grade, string operation, bool levelUnlock, Player player)
		{
			if (levelUnlock)
			{
				// Counts distinct positive non-tutorial levels of the operation, matched by
				// English name here rather than by localised name.
				var allLevelsForThisGrade = Syranex.Sdk.DataLayer.DataContext.Instance.Get<Subtopic>(x => x.operation.englishName == operation && x.level > 0 && x.tutorial == false).OrderBy(x => x.level).GroupBy(x => x.level).Select(group => group.First()).OrderBy(x => x.level).Count();

				// Finds the first level, counting from 1, whose subtopic still has unanswered
				// questions for the player.
				for (int i = 1; i <= allLevelsForThisGrade; i++)
				{
					var levelSubtopic = Syranex.Sdk.DataLayer.DataContext.Instance.Get<Syranex.Core.Entities.Questions.Subtopic>().FirstOrDefault(x => x.level == i && x.tutorial == false && x.operation.englishName == operation);
					int countComp = 0;
					if (levelSubtopic != null && AManager<QuestionManager>.Instance.GetSubtopicUnansweredQuestionCount(levelSubtopic, player.id, out countComp) > 0)
					{
						var returnValue = new Syranex.Core.LevelRange();
						// The returned range is built from the level after that one, the level
						// count, the grade and the operation. For example, with 5 levels where
						// level 2 is the first with unanswered questions, Init receives 3 and 5.
						returnValue.Init(i+1, allLevelsForThisGrade, grade, operation);
						return new List<Syranex.Core.LevelRange>() { returnValue };
					}
				}
				// Returns an empty list when every level is fully answered or has no non-tutorial
				// subtopic.
				return new List<Syranex.Core.LevelRange>();
			}
			else
			{
				return Syranex.Sdk.DataLayer.DataContext.Instance.Get<LevelRange>(x => x.Grade > grade && x.Operation == operation).OrderBy(x => x.Grade).ToList();
			}
		}

		/// <summary>
		/// Gets the summary.
		/// </summary>
		/// <returns>The summary.</returns>
		/// <param name="playerId">Player identifier.</param>
		/// <param name="grade">Grade.</param>
		public Summary GetSummary(string playerId, int grade)
		{
			// Never returns null: a blank Summary stands in when nothing is stored for the player
			// and grade.
			return Syranex.Sdk.DataLayer.DataContext.Instance.Get<Summary>(x => x.PlayerId == playerId && x.Grade == grade).FirstOrDefault() ?? new Summary();
		}

		public Summary GetSummaryFromHashtable(Hashtable hashtable, int grade, bool useDefaultGrade)
		{
			Syranex.Core.Entities.Statistic.Summary s = new Syranex.Core.Entities.Statistic.Summary();

			// When useDefaultGrade is true, the grade argument is replaced by the hashtable's own
			// "Grade" value.
			if (useDefaultGrade)
				grade = Int32.Parse(hashtable["Grade"].ToString());
			s.Grade = grade;
			ArrayList summary = (ArrayList)hashtable["Summary"];

			// Copies fields from the "Summary" entry whose Grade matches; if several match, the
			// last one wins. The keys read must all be present, or parsing throws.
			for (int j = 0; j < summary.Count; j++)
			{
				Hashtable gradeEntry = (Hashtable)summary[j];


				int g = Int32.Parse(gradeEntry["Grade"].ToString());
				if (g == s.Grade)
				{
					s.CorrectPercent = Double.Parse(gradeEntry["CorrectAnswersPercent"].ToString());
					s.QuestionsAnswered = Int32.Parse(gradeEntry["AnswersCount"].ToString());
					s.PlayerId = gradeEntry["PlayerId"].ToString();
					s.Grade = g;
				}
			}

			ArrayList weekly = (ArrayList)hashtable["Weekly"];

			var weeklySummaries = new List<ASummary>();
			for (int k = 0; k < weekly.Count; k++)
			{
				Hashtable weekEntry = (Hashtable)weekly[k];
				int gradeW = Int32.Parse(weekEntry["Grade"].ToString());

				ASummary weekSummary = new ASummary();
				
				//Observe that for weeklies, correct is set as a percentage (not correct question percentage)
				weekSummary.CorrectAnswersPercent = Double.Parse(weekEntry["correct"].ToString());
				SyranexLog.write(weekSummary.CorrectAnswersPercent + "Answer percentage for the week !");

				// Only weekly entries for the chosen grade are kept, each built as a fresh
				// ASummary.
				if (grade == gradeW)
				{
					weekSummary = new ASummary();
					weekSummary.AnswersCount = Int32.Parse(weekEntry["AnswersCount"].ToString());
					weekSummary.CorrectAnswersPercent = Double.Parse(weekEntry["correct"].ToString());
					weekSummary.PlayerId = weekEntry["PlayerId"].ToString();
					weekSummary.Grade = gradeW;
					
					weeklySummaries.Add(weekSummary);

				}
			}
			s.Weekly = weeklySummaries.ToArray();

			return s;
		}
	}
}
