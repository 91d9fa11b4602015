using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;
using Syranex.Core.Entities.Questions;
using Syranex.Core.Entities.Statistic;
using Syranex.Core.JsonTools;
using Syranex.Core.TutorialIds;
using Syranex.Sdk.DataLayer;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Syranex.Sdk.BusinessLogicLayer
{
    /// <summary>
    /// Serves the stored questions: subtopics go by level, then by the stOrder of their name, and a
    /// question has been seen by a player when the player's id is in its GetPlayerIds.
    /// </summary>
    public class QuestionManager : AManager<QuestionManager>
    {
        private event Action UpdatedPlayer;

        public QuestionManager()
        {
        }

        public void AddUpdatedPlayerEvent(Action action)
        {
            UpdatedPlayer += action;
        }

        /// <summary>
        /// The player's subtopic, or the first non-tutorial one when the player has none stored;
        /// null when no subtopic is stored.
        /// </summary>
        public Subtopic GetCurrentSubtopic(Player player)
        {
            return GetCurrentSubtopic(GetOrderedSubtopics(), player);
        }

        private static Subtopic GetCurrentSubtopic(List<Subtopic> subtopics, Player player)
        {
            return subtopics.FirstOrDefault(x => x.id == player.subtopicId) ?? subtopics.FirstOrDefault(x => !x.tutorial);
        }

        /// <summary>
        /// Serves the first question of the subtopic that the player has not seen and marks it seen.
        /// When all are seen, the subtopic starts over with repeatSubtopic; without it the player
        /// moves on to the next subtopic, or starts over on the last one.
        /// </summary>
        public Question GetNextQuestion(Player player, int grade, bool randomTopic, bool showTutorial, string language, bool repeatSubtopic)
        {
            List<Subtopic> subtopics = GetOrderedSubtopics();
            List<Subtopic> practice = subtopics.Where(x => !x.tutorial).ToList();
            Subtopic subtopic = randomTopic && practice.Count > 0 ? practice[Random.Range(0, practice.Count)] : GetCurrentSubtopic(subtopics, player);
            if (subtopic == null)
            {
                return null;
            }

            int total;
            Subtopic tutorial = showTutorial ? subtopics.FirstOrDefault(x => x.tutorial && x.level == subtopic.level && GetSubtopicUnansweredQuestionCount(x, player.id, out total) > 0) : null;
            if (tutorial != null)
            {
                subtopic = tutorial;
                PlayerPrefs.SetString("syranex_tutorialSubtopicId", tutorial.id);
                PlayerPrefs.SetInt("syranex_tutorialShown", 1);
            }

            List<QuestionDTO> questions = DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == subtopic.id);
            if (questions.Count == 0)
            {
                return null;
            }

            QuestionDTO question = questions.FirstOrDefault(x => !HasSeen(x, player.id));
            if (question == null)
            {
                Subtopic next = practice.SkipWhile(x => x.id != subtopic.id).Skip(1).FirstOrDefault();
                if (!repeatSubtopic && !randomTopic && next != null)
                {
                    player.subtopicId = next.id;
                    PlayerManager.Instance.SaveCurrentPlayer(player);
                    if (UpdatedPlayer != null)
                    {
                        UpdatedPlayer();
                    }
                    return GetNextQuestion(player, grade, false, showTutorial, language, repeatSubtopic);
                }

                foreach (QuestionDTO seen in questions)
                {
                    seen.GetPlayerIds.RemoveAll(x => x == player.id);
                }
                DataContext.Instance.SaveBatch(questions);
                question = questions[0];
            }

            question.GetPlayerIds = question.GetPlayerIds ?? new List<string>();
            question.GetPlayerIds.Add(player.id);
            DataContext.Instance.Save(question);

            return new Question()
            {
                id = question.id,
                subtopicId = question.subtopicId,
                values = question.values,
                sqList = question.sqList,
                template = Get<Template>(question.templateId)
            };
        }

        /// <summary>
        /// The questions the player answered wrongly become unseen again, so they are asked again.
        /// </summary>
        public void ResetFailedQuestions(string playerId)
        {
            List<string> failed = DataContext.Instance.Get<StatItem>(x => x.playerId == playerId && x.answer == 0).Select(x => x.questionId).ToList();
            List<QuestionDTO> questions = DataContext.Instance.Get<QuestionDTO>(x => failed.Contains(x.id) && x.GetPlayerIds != null);
            foreach (QuestionDTO question in questions)
            {
                question.GetPlayerIds.RemoveAll(x => x == playerId);
            }
            DataContext.Instance.SaveBatch(questions);
        }

        public bool IsTutorialQuestion(string subtopicId)
        {
            Subtopic subtopic = Get<Subtopic>(subtopicId);
            return subtopic != null && subtopic.tutorial;
        }

        /// <summary>
        /// The tutorial subtopic that a question was last served from, "" before any.
        /// </summary>
        public string SubtopicIdFromTutorial()
        {
            return PlayerPrefs.GetString("syranex_tutorialSubtopicId");
        }

        public bool FirstTimeShowingTutorial()
        {
            return PlayerPrefs.GetInt("syranex_tutorialShown") == 0;
        }

        /// <summary>
        /// The tutorial of the tutorial subtopic at that level when the stored subtopics, the
        /// current player's, are of that subject.
        /// </summary>
        public TutorialId GetTutorialId(int level, Subject.SubjectType subject)
        {
            Subtopic tutorial = GetOrderedSubtopics().FirstOrDefault(x => x.tutorial && x.level == level);
            TutorialId tutorialId;
            if (tutorial == null || PlayerManager.Instance.GetCurrentPlayer().Subject != subject || !Enum.TryParse(tutorial.tutorialId, out tutorialId))
            {
                return TutorialId.None;
            }
            return tutorialId;
        }

        public int GetSubtopicUnansweredQuestionCount(Subtopic subtopic, string playerId, out int total)
        {
            List<QuestionDTO> questions = DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == subtopic.id);
            total = questions.Count;
            return questions.Count(x => !HasSeen(x, playerId));
        }

        public string GetSubtopicIdForProgrammingLevel(int level)
        {
            Subtopic subtopic = GetOrderedSubtopics().FirstOrDefault(x => !x.tutorial && x.level == level);
            return subtopic == null ? "" : subtopic.id;
        }

        /// <summary>
        /// Requests the questions of one subtopic for the current player's subject and grade.
        /// </summary>
        internal WWW DownloadQuestionsForSubtopic(string subtopicId)
        {
            Player player = PlayerManager.Instance.GetCurrentPlayer();
            GetQuestionsDTO dto = new GetQuestionsDTO()
            {
                language = Constants.GetLanguage(Application.systemLanguage.ToString()),
                subject = Subject.GetStringFromSubjectType(player.Subject),
                grade = player.Grade,
                subtopicId = subtopicId
            };
            return ExecuteRequest("question", helper.ToHashtable(dto));
        }

        /// <summary>
        /// Stores the templates and questions of the reply, keeping who has seen a stored question.
        /// Runs on a worker thread, so it touches no PlayerPrefs.
        /// </summary>
        internal void SaveQuestionsForSubtopic(string responseText)
        {
            Hashtable result = Json.JsonDecode(responseText) as Hashtable;
            foreach (object entry in (ArrayList)result["subtopics"])
            {
                Subtopic subtopic = new Subtopic();
                subtopic.Init(entry as Hashtable);
                foreach (QuestionDTO question in subtopic.qList)
                {
                    QuestionDTO stored = Get<QuestionDTO>(question.id);
                    question.GetPlayerIds = stored == null ? null : stored.GetPlayerIds;
                }
                DataContext.Instance.SaveBatch(subtopic.templates);
                DataContext.Instance.SaveBatch(subtopic.qList);
            }
        }

        private static bool HasSeen(QuestionDTO question, string playerId)
        {
            return question.GetPlayerIds != null && question.GetPlayerIds.Contains(playerId);
        }

        private static List<Subtopic> GetOrderedSubtopics()
        {
            return DataContext.Instance.Get<Subtopic>().OrderBy(x => x.level).ThenBy(x => x.subtopic.stOrder).ToList();
        }
    }
}
