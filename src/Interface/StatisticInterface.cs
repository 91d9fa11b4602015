/*
 * Exposes statistic queries through a MonoInterface singleton by forwarding every call unchanged
 * to StatisticManager.Instance, so all state and logic sit in that manager. Only the download is a
 * coroutine; every other method returns the manager's result directly.
 */
using System.Collections;
using System.Collections.Generic;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.Statistic;
using Syranex.Sdk.BusinessLogicLayer;

namespace Syranex.Sdk.Interface
{
    public class StatisticInterface : MonoInterface<StatisticInterface>
    {
        public IEnumerator DownloadSubtopicStatistic(Player player)
        {
            // Runs the manager's download as a coroutine on this component and yields until it
            // ends. A caller must itself drive this method with StartCoroutine or iterate it, or
            // no download happens.
            yield return StartCoroutine(StatisticManager.Instance.DownloadSubtopicStatistic(player));
        }

        public List<Operation> GetOperations(bool includeStats, Player player)
        {
            return StatisticManager.Instance.GetOperations(includeStats, player);
        }

        public List<Level> GetLevels(string operationName, Player player, bool includeStats, bool levelUnlock, int playerLevel)
        {
            return StatisticManager.Instance.GetLevels(operationName, player, includeStats, levelUnlock, playerLevel);
        }

        public int GetLevelCountForOperation(string operationName, int grade)
        {
            return StatisticManager.Instance.GetLevelCountForOperation(operationName, grade);
        }

        /// <summary>
        /// Grade comes before operationName here, the reverse of GetLevelCountForOperation, so
        /// swapped arguments of different types will not compile but need care when editing.
        /// </summary>
        public List<LevelRange> GetLowerGradeLevels(int grade, string operationName)
        {
            return StatisticManager.Instance.GetLowerGradeLevels(grade, operationName);
        }

        /// <summary>
        /// Unlike the lower-grade lookup, this one also takes the unlock flag and the player,
        /// passed through in the manager's own order.
        /// </summary>
        public List<LevelRange> GetHigherGradeLevels(int grade, string operationName, bool levelUnlock, Player player)
        {
            return StatisticManager.Instance.GetHigherGradeLevels(grade, operationName, levelUnlock, player);
        }

        public Summary GetSummary(string playerId, int grade)
        {
            return StatisticManager.Instance.GetSummary(playerId, grade);
        }

        public Summary GetSummaryFromHashtable(Hashtable hashtable, int grade, bool useDefaultGrade)
        {
            return StatisticManager.Instance.GetSummaryFromHashtable(hashtable, grade, useDefaultGrade);
        }

        /// <summary>
        /// Returns nothing, so this layer gives the caller no confirmation of what was marked.
        /// </summary>
        public void MarkAllQuestionsBeforeLevelAsSeen(int level, int questionsSeen, Player player) {
            StatisticManager.Instance.MarkAllQuestionsBeforeLevelAsSeen(level, questionsSeen, player);
        }
    }
}
