/*
 * Tests how the statistic interface builds summaries, operations, levels, stars and grade ranges
 * from a player's answers, the downloaded statistics and the stored subtopics. Most tests create a
 * player of a grade, answer questions correctly through AnswerCorrectly, download the statistics
 * with Run and then query. Others save Summary or QuestionDTO rows straight into the DataContext
 * to set up the numbers. One test parses a summary from a decoded JSON table to show which grade's
 * rows are taken.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.DTO;
using Syranex.Core.Entities.Questions;
using Syranex.Core.Entities.Statistic;
using Syranex.Core.JsonTools;
using Syranex.Sdk.DataLayer;
using Xunit;

namespace Syranex.Sdk.Tests
{
    public class StatisticTests : SdkTest
    {
        /// <summary>
        /// Asks grade 1 questions and answers each with the answers of its own sub-questions, so
        /// every answer is correct.
        /// </summary>
        private static void AnswerCorrectly(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Question question = Questions.AskQuestion(1, false, false, "en", false);
                Questions.AnswerQuestion(question, true, question.sqList.Select(x => x.answer).ToList(), new List<float>() { 1f, 1f }, 1);
            }
        }

        /// <summary>
        /// Builds a grade 1 statistic whose English and localised names are the same, so lookups by
        /// either name match.
        /// </summary>
        private static SubtopicStatistic Stat(string playerId, string name, int answers, double percent)
        {
            return new SubtopicStatistic() { PlayerId = playerId, Grade = 1, EnglishName = name, LocalisedName = name, AnswersCount = answers, CorrectAnswersPercent = percent };
        }

        [Fact]
        public void DownloadSubtopicStatisticStoresThePlayersSummary()
        {
            Player player = CreatePlayer(1);
            AnswerCorrectly(1);
            // The first download happens after one answer and the second after two; the summary
            // must reflect the second download, with both answers counted.
            Run(Statistics.DownloadSubtopicStatistic(player));
            AnswerCorrectly(1);
            // A summary of another player is saved between the downloads to check that the second
            // download leaves it alone.
            DataContext.Instance.Save(new Summary() { id = "other", PlayerId = "other-player", Grade = 1 });

            Run(Statistics.DownloadSubtopicStatistic(player));

            Assert.Equal("other", Statistics.GetSummary("other-player", 1).id);
            Summary summary = Statistics.GetSummary(player.id, 1);
            Assert.Equal(2, summary.QuestionsAnswered);
            Assert.Equal(100.0, summary.CorrectPercent);
            Assert.Equal(new[] { "Addition", "Subtraction" }, summary.Operations.Select(x => x.EnglishName));
            Assert.Equal(2, DataContext.Instance.Get<SubtopicStatistic>(x => x.PlayerId == player.id && x.EnglishName == "Adding within 5").Single().AnswersCount);
            Assert.Contains(Statistics.GetHigherGradeLevels(1, "Addition", false, player), x => x.Grade == 2);
        }

        [Fact]
        public void OperationsAndLevelsComeFromTheSubtopicsAndTheStatistics()
        {
            Player player = CreatePlayer(1);
            AnswerCorrectly(1);
            Run(Statistics.DownloadSubtopicStatistic(player));

            List<Operation> operations = Statistics.GetOperations(true, player);

            Assert.Equal(new[] { "Addition", "Subtraction" }, operations.Select(x => x.LocalisedName));
            Assert.Equal(1, operations[0].LevelsCovered);
            Assert.Equal(2, operations[0].LevelsTotal);
            // With false as the first argument, LevelsTotal comes back as -1 instead of 2.
            Assert.Equal(-1, Statistics.GetOperations(false, player)[0].LevelsTotal);
            Assert.Equal(2, Statistics.GetLevelCountForOperation("Addition", 1));
            Assert.Equal(new[] { 1, 2 }, Statistics.GetLevels("Addition", player, true, false, 0).Select(x => x.LevelNumber));
        }

        [Fact]
        public void LevelStarsAverageTheSubtopicsWithTenAnswers()
        {
            Player player = CreatePlayer(1);
            DataContext.Instance.Save(new Summary()
            {
                id = "summary",
                PlayerId = player.id,
                Grade = 1,
                Operations = new List<SubtopicSummary>()
                {
                    new SubtopicSummary()
                    {
                        // The answer counts sit around ten: Subtracting within 10 has only nine
                        // answers and the others ten or more, with percentages from 30 to 100.
                        SubtopicStatistics = new List<SubtopicStatistic>()
                        {
                            Stat(player.id, "Adding within 5", 10, 90), Stat(player.id, "Learning to add", 12, 70), Stat(player.id, "Adding within 10", 10, 65),
                            Stat(player.id, "Subtracting within 5", 20, 30), Stat(player.id, "Subtracting within 10", 9, 100)
                        }
                    }
                }
            });

            Assert.Equal(new[] { 3, 2 }, Statistics.GetLevels("Addition", player, true, false, 0).Select(x => x.Stars));
            Assert.Equal(new[] { 1, 0 }, Statistics.GetLevels("Subtraction", player, true, false, 0).Select(x => x.Stars));
            // With the statistics flag false, every level shows 0 stars even though the summary is
            // stored.
            Assert.Equal(new[] { 0, 0 }, Statistics.GetLevels("Addition", player, false, false, 0).Select(x => x.Stars));
        }

        [Fact]
        public void LevelsUnlockUpToThePlayersLevel()
        {
            Player player = CreatePlayer(1);

            // The last argument caps the levels returned: 1 gives only level 1, and 2 gives levels
            // 1 and 2.
            Assert.Equal(new[] { 1 }, Statistics.GetLevels("Addition", player, false, true, 1).Select(x => x.LevelNumber));
            Assert.Equal(new[] { 1, 2 }, Statistics.GetLevels("Addition", player, false, true, 2).Select(x => x.LevelNumber));
        }

        [Fact]
        public void MarkAllQuestionsBeforeLevelAsSeenMovesThePlayerOn()
        {
            Player player = CreatePlayer(1);

            // After this call the next question asked is g1-add-2-q2, and both g1-add-2 questions
            // then list the player among those who got them.
            Statistics.MarkAllQuestionsBeforeLevelAsSeen(2, 1, player);

            Assert.Equal("g1-add-2-q2", Questions.AskQuestion(1, false, false, "en", false).id);
            Assert.Equal(new[] { "g1-add-2-q1", "g1-add-2-q2" }, DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == "g1-add-2" && x.GetPlayerIds != null && x.GetPlayerIds.Contains(player.id)).Select(x => x.id));
        }

        [Fact]
        public void GradeRangesComeFromTheStatisticsOrTheUnansweredLevels()
        {
            Player player = CreatePlayer(2);
            AnswerCorrectly(1);
            Run(Statistics.DownloadSubtopicStatistic(player));

            // For a grade 2 player the lower range is grade 1, and without the unlock flag no
            // higher range is returned.
            Assert.Equal(1, Statistics.GetLowerGradeLevels(2, "Addition").Single().Grade);
            Assert.Empty(Statistics.GetHigherGradeLevels(2, "Addition", false, player));
            LevelRange unlocked = Statistics.GetHigherGradeLevels(2, "Addition", true, player).Single();
            Assert.Equal(2, unlocked.FromLevel);
            Assert.Equal(2, unlocked.ToLevel);
            // Marking every g2-add-1 question as given to the player and saving them with
            // SaveBatch is followed by a Subtraction higher range that starts at level 2.
            List<QuestionDTO> answered = DataContext.Instance.Get<QuestionDTO>(x => x.subtopicId == "g2-add-1");
            answered.ForEach(x => x.GetPlayerIds = new List<string>() { player.id });
            DataContext.Instance.SaveBatch(answered);
            Assert.Equal(2, Statistics.GetHigherGradeLevels(2, "Subtraction", true, player).Single().FromLevel);
        }

        [Fact]
        public void SummaryFromATableTakesTheGradesRows()
        {
            Hashtable table = (Hashtable)Json.JsonDecode(
                "{\"Grade\": 2, \"Summary\": [{\"Grade\": 1, \"CorrectAnswersPercent\": 10, \"AnswersCount\": 1, \"PlayerId\": \"p\"}," +
                " {\"Grade\": 2, \"CorrectAnswersPercent\": 75.5, \"AnswersCount\": 8, \"PlayerId\": \"p\"}]," +
                " \"Weekly\": [{\"Grade\": 2, \"correct\": 50, \"AnswersCount\": 4, \"PlayerId\": \"p\"}, {\"Grade\": 1, \"correct\": 20, \"AnswersCount\": 2, \"PlayerId\": \"p\"}]}");

            // With the flag true, the table's own Grade of 2 picks the rows. The grade 2 Summary
            // row gives 75.5 percent and 8 answers, and the grade 2 Weekly row's correct value of
            // 50 becomes its CorrectAnswersPercent.
            Summary summary = Statistics.GetSummaryFromHashtable(table, 1, true);

            Assert.Equal(2, summary.Grade);
            Assert.Equal(75.5, summary.CorrectPercent);
            Assert.Equal(8, summary.QuestionsAnswered);
            Assert.Equal(50.0, summary.Weekly.Single().CorrectAnswersPercent);
            // With the flag false, the argument 1 picks the grade 1 row instead, with its 1
            // answer.
            Assert.Equal(1, Statistics.GetSummaryFromHashtable(table, 1, false).QuestionsAnswered);
        }
    }
}
