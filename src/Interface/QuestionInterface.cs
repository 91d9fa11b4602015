/*
 * Lets game code fetch and answer questions, passing most calls straight to QuestionManager for
 * the player that PlayerManager reports as current. AskQuestion picks the next question.
 * AnswerQuestion records the result through StatisticManager and then starts a coroutine that
 * raises FinishedQuestion one second later with the same correctness flag. The remaining methods
 * are thin pass-throughs for tutorial lookups, failed-question resets and subtopic counts.
 */
#region

using System.Collections;
using System.Collections.Generic;

using Syranex.Sdk.BusinessLogicLayer;
using UnityEngine;

#endregion

namespace Syranex.Sdk.Interface
{
    using Syranex.Core.Entities;
    using Syranex.Core.Entities.Questions;
    using static Syranex.Core.Subject;
    using Syranex.Core.TutorialIds;

    public class QuestionInterface : MonoInterface<QuestionInterface>
    {
        #region Delegate

        public delegate void FinishedQuestionHandler(bool correct);

        #endregion

        #region Events

        /// <summary>
        /// Raised from DelayFinishedQuestion, never directly from AnswerQuestion, so handlers run
        /// one second after the answer is saved.
        /// </summary>
        public event FinishedQuestionHandler FinishedQuestion;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Returns null when SetupManager reports the database as not saved, so callers must check
        /// for null. Otherwise the current player and all five options go to GetNextQuestion
        /// unchanged.
        /// </summary>
        public Syranex.Core.Entities.Questions.Question AskQuestion(
            int grade,
            bool randomTopic,
            bool showTutorial,
            string language,
            bool repeatSubtopic)
        {
            if (!SetupManager.IsDatabaseSaved())
            {
                return null;
            }
            else
            {
                Syranex.Core.Entities.Player currentPlayer = PlayerManager.Instance.GetCurrentPlayer();
                Syranex.Core.Entities.Questions.Question current = QuestionManager.Instance.GetNextQuestion(
                    currentPlayer,
                    grade,
                    randomTopic,
                    showTutorial,
                    language,
                    repeatSubtopic);
                return current;
            }
        }

        /// <summary>
        /// The current player's id is read here, so a current player must exist. The statistic is
        /// saved first and the delayed event is scheduled after it, both with the same correct
        /// flag.
        /// </summary>
        public void AnswerQuestion(
            Syranex.Core.Entities.Questions.Question currentQuestion,
            bool correct,
            List<int> subquestionAnswers,
            List<float> answerTimes,
            int attempts)
        {
            Syranex.Core.Entities.Player currentPlayer = PlayerManager.Instance.GetCurrentPlayer();


            StatisticManager.Instance.SaveStatisticItem(
                    this,
                    currentPlayer.id, 
                    correct, 
                    currentQuestion, 
                    subquestionAnswers,
                    answerTimes,
                   attempts
                );


            // The coroutine runs on this component. It stops if the GameObject is deactivated or
            // destroyed before the second passes, and then FinishedQuestion is never raised.
            this.StartCoroutine(this.DelayFinishedQuestion(correct));
        }

        public void ResetFailedQuestions(string playerId)
        {
            QuestionManager.Instance.ResetFailedQuestions(playerId);
        }

        public bool IsTutorialQuestion(string subtopicid)
        {
            return QuestionManager.Instance.IsTutorialQuestion(subtopicid);
        }

        public string SubtopicIdFromTutorial()
        {
            return QuestionManager.Instance.SubtopicIdFromTutorial();
        }

        public bool FirstTimeTutorial()
        {
            return QuestionManager.Instance.FirstTimeShowingTutorial();
        }

        public TutorialId GetTutorialIdForTutoButton(int level, SubjectType subject)
        {
            return QuestionManager.Instance.GetTutorialId(level, subject);
        }

        /// <summary>
        /// The unanswered count is the return value, and the total count comes back through the out
        /// parameter, both as computed by QuestionManager.
        /// </summary>
        public int GetSubtopicUnansweredQuestionCount(Subtopic subtopic, string playerId, out int totalQuestionCount)
        {
            return QuestionManager.Instance.GetSubtopicUnansweredQuestionCount(subtopic, playerId, out totalQuestionCount);
        }

        public string GetSubtopicIdForProgrammingLevel(int level)
        {
            return QuestionManager.Instance.GetSubtopicIdForProgrammingLevel(level);
        }

        #endregion

        #region Methods

        /// <summary>
        /// WaitForSeconds uses scaled game time, so while Time.timeScale is 0 the event is held
        /// back.
        /// </summary>
        private IEnumerator DelayFinishedQuestion(bool correct)
        {
            yield return new WaitForSeconds(1.0f);
            if (this.FinishedQuestion != null)
            {
                this.FinishedQuestion(correct);
            }
        }

        #endregion

        /// <summary>
        /// The action is handed to QuestionManager; this class keeps no reference to it.
        /// </summary>
        public void AddUpdatedPlayerEvent(System.Action action)
        {
            QuestionManager.Instance.AddUpdatedPlayerEvent(action);
        }
    }
}
