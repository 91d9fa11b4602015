using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;
using Syranex.Core.Entities.Questions;
using Syranex.Core.Entities.Statistic;
using Syranex.Core.TutorialIds;
using Syranex.Sdk.BusinessLogicLayer;
using Syranex.Sdk.DataLayer;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class QuestionTests : SdkTest
    {
        /// <summary>
        /// Every question here is asked with the same fixed arguments, so only the tutorial and
        /// repeat flags vary between calls.
        /// </summary>
        private static Question Ask(bool showTutorial = false, bool repeatSubtopic = false)
        {
            return Questions.AskQuestion(1, false, showTutorial, "en", repeatSubtopic);
        }

        private static void Answer(Question question, bool correct)
        {
            // The question's own answers are passed back, so the flag alone decides whether the
            // answer counts as correct.
            List<int> answers = question.sqList.Select(x => x.answer).ToList();
            Questions.AnswerQuestion(question, correct, answers, new List<float>() { 1f, 1f }, 1);
        }

        [Fact]
        public void AskQuestionServesThePlayersSubtopicThenTheNext()
        {
            Player player = CreatePlayer(1);
            // With the saved flag cleared, asking must return null until the subtopics are
            // downloaded again.
            SetupApi.ResetQuestionTemplatesSaved();
            Assert.Null(Ask());
            Run(SetupApi.DownloadSubtopics(Subject.SubjectType.Mathematics, 1, OnInfo, OnError, () => { }));
            int updates = 0;
            // Counts player updates: none are expected while the asks stay inside one subtopic.
            Questions.AddUpdatedPlayerEvent(() => updates++);

            Question first = Ask();
            Assert.Equal("g1-add-1-q1", first.id);
            Assert.Equal("{0} + {1} = ?", first.template.text);
            Assert.Equal(new[] { 2, 3 }, first.values);
            Assert.Equal(5, first.sqList.Single().answer);
            Assert.Equal("g1-add-1-q2", Ask().id);
            Assert.Equal("g1-add-1-q3", Ask().id);
            Assert.Equal(0, updates);

            // After the three questions of g1-add-1 the next ask moves to g1-sub-1, raising the
            // update once and saving the new subtopic id on the player.
            Assert.Equal("g1-sub-1-q1", Ask().id);
            Assert.Equal(1, updates);
            Assert.Equal("g1-sub-1", DataContext.Instance.Get<Player>(x => x.id == player.id).Single().subtopicId);
        }

        [Fact]
        public void SeenSubtopicsStartOverWithRepeatOrWhenTheyAreTheLast()
        {
            Player player = CreatePlayer(1);
            // Three asks use up all three questions of g1-add-1, so the repeat flag is what brings
            // q1 back.
            for (int i = 0; i < 3; i++)
            {
                Ask();
            }
            Assert.Equal("g1-add-1-q1", Ask(repeatSubtopic: true).id);

            player.subtopicId = "g1-sub-2";
            // Saved so that the next ask reads the changed subtopic from storage.
            PlayerManager.Instance.SaveCurrentPlayer(player);
            // The fourth ask starts over at q1 without the repeat flag.
            Assert.Equal(new[] { "g1-sub-2-q1", "g1-sub-2-q2", "g1-sub-2-q3", "g1-sub-2-q1" }, Enumerable.Range(0, 4).Select(x => Ask().id));
        }

        [Fact]
        public void AnswerQuestionStoresAndSendsTheStatThenRaisesFinished()
        {
            Player player = CreatePlayer(1);
            Question question = Ask();
            // q3 is removed before answering; the check below expects it to be stored again once
            // answering returns.
            DataContext.Instance.RemoveObject(DataContext.Instance.Get<QuestionDTO>(x => x.id == "g1-add-1-q3").Single());
            bool? finished = null;
            Questions.FinishedQuestion += correct => finished = correct;
            Stopwatch watch = Stopwatch.StartNew();

            Answer(question, false);

            Assert.False(finished);
            // Answering is expected to take at least 900 ms before the finished event fires.
            Assert.True(watch.ElapsedMilliseconds >= 900);
            StatItem stat = DataContext.Instance.Get<StatItem>().Single();
            Assert.Equal(question.id, stat.questionId);
            Assert.True(stat.hasBeenSaved);
            Assert.Single(DataContext.Instance.Get<QuestionDTO>(x => x.id == "g1-add-1-q3"));
            // The single stored stat must show up in the downloaded summary as one answered
            // question.
            Run(Statistics.DownloadSubtopicStatistic(player));
            Assert.Equal(1, Statistics.GetSummary(player.id, 1).QuestionsAnswered);
        }

        [Fact]
        public void TutorialsComeFirstOnceAndAreNamedForTheirLevel()
        {
            CreatePlayer(1);
            Assert.True(Questions.FirstTimeTutorial());
            // Before any tutorial has been asked, no tutorial subtopic id is returned.
            Assert.Equal("", Questions.SubtopicIdFromTutorial());

            Question tutorial = Ask(showTutorial: true);

            Assert.Equal("g1-add-tut-q1", tutorial.id);
            Assert.True(Questions.IsTutorialQuestion(tutorial.subtopicId));
            Assert.False(Questions.IsTutorialQuestion("g1-add-1"));
            Assert.Equal("g1-add-tut", Questions.SubtopicIdFromTutorial());
            Assert.False(Questions.FirstTimeTutorial());
            Assert.Equal(TutorialId.Addition, Questions.GetTutorialIdForTutoButton(1, Subject.SubjectType.Mathematics));
            Assert.Equal(TutorialId.None, Questions.GetTutorialIdForTutoButton(2, Subject.SubjectType.Mathematics));
            Assert.Equal(TutorialId.None, Questions.GetTutorialIdForTutoButton(1, Subject.SubjectType.Programming));

            // The tutorial has three questions; after them the same flag no longer yields a
            // tutorial and the level's first question follows.
            Ask(showTutorial: true);
            Ask(showTutorial: true);
            Assert.Equal("g1-add-1-q1", Ask(showTutorial: true).id);
        }

        [Fact]
        public void ProgressCountsUnseenQuestionsAndAsksFailedOnesAgain()
        {
            Player player = CreatePlayer(1);
            Subtopic subtopic = Players.GetPlayerSubtopic();
            int total;
            // A fresh player has all three questions of the subtopic unanswered.
            Assert.Equal(3, Questions.GetSubtopicUnansweredQuestionCount(subtopic, player.id, out total));

            Question failed = Ask();
            Answer(failed, false);
            Answer(Ask(), true);

            // Failed and correct answers both count as answered: 3 − 2 = 1.
            Assert.Equal(1, Questions.GetSubtopicUnansweredQuestionCount(subtopic, player.id, out total));
            Assert.Equal(3, total);
            Assert.Equal("g1-add-2", Questions.GetSubtopicIdForProgrammingLevel(2));
            // Level 3 has no subtopic, so an empty id comes back.
            Assert.Equal("", Questions.GetSubtopicIdForProgrammingLevel(3));

            Questions.ResetFailedQuestions(player.id);

            // Resetting makes the failed question unanswered again, 1 + 1 = 2, and it is served
            // next.
            Assert.Equal(2, Questions.GetSubtopicUnansweredQuestionCount(subtopic, player.id, out total));
            Assert.Equal(failed.id, Ask().id);
        }
    }
}
