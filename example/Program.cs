/*
 * Runs the SDK once from start to end, as a game would. It starts BackendServer, adds the five
 * interface components to one game object, sets up a new database, skips signup and registers a
 * player. It then asks and answers two questions, prints the player's operations and levels, and
 * stops the server. Every later call reaches a component through GetInstance, so all components
 * are created first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Backend.Stub;
using Syranex.Core;
using Syranex.Core.Entities;
using Syranex.Core.Entities.Questions;
using Syranex.Sdk.Interface;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The game object's own script, the caller that the SDK's components are added beside.
    /// </summary>
    public class Game : MonoBehaviour
    {
    }

    /// <summary>
    /// Does the engine's part and no more: starts the backend stand-in, adds the SDK's components
    /// to a game object and goes through the main path with their public members, as a game does.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            BackendServer.Start();
            Game game = new GameObject().AddComponent<Game>();
            MonoInterface<SetupInterface>.CreateInstance(game);
            MonoInterface<UserInterface>.CreateInstance(game);
            MonoInterface<PlayerInterface>.CreateInstance(game);
            MonoInterface<QuestionInterface>.CreateInstance(game);
            MonoInterface<StatisticInterface>.CreateInstance(game);

            // onError ignores its details argument and prints only the message.
            Action<string> onInfo = message => Console.WriteLine("info: " + message);
            Action<string, object> onError = (message, details) => Console.WriteLine("error: " + message);

            // A new GUID in "N" form (32 hex digits, no hyphens) gives each run its own database
            // path under the temp folder.
            string dbPath = Path.Combine(Path.GetTempPath(), "syranex-example-" + Guid.NewGuid().ToString("N"));
            SetupInterface.GetInstance().Setup(false, true, dbPath, "example", "account", "password", "warning");

            UserInterface.GetInstance().SkipSignup("example-device", onInfo, onError,
                count => Console.WriteLine("Signup skipped, the user has " + count + " players"), () => { });
            Console.WriteLine("Signed up: " + UserInterface.GetInstance().HasSignedUp());

            // RegisterPlayer runs as a coroutine on the game object, and the player is read on the
            // next line without waiting for it to finish.
            game.StartCoroutine(PlayerInterface.GetInstance().RegisterPlayer(false, false, true, "Ada", 1, 0, "example-device", "",
                Subject.SubjectType.Mathematics, onInfo, onError, () => Console.WriteLine("Player created"), () => Console.WriteLine("Subtopics saved")));
            Player player = PlayerInterface.GetInstance().GetPlayer();
            Console.WriteLine("Player: " + player.Nickname + ", grade " + player.Grade);

            QuestionInterface questions = QuestionInterface.GetInstance();
            // Subscribed before the loop, so the handler is in place for both answers given below.
            questions.FinishedQuestion += correct => Console.WriteLine("Finished, correct: " + correct);
            // Runs twice, so two questions are asked and answered.
            for (int i = 0; i < 2; i++)
            {
                Question question = questions.AskQuestion(player.Grade, false, false, "en", false);
                // values is an int[], which is not an object[], so it is boxed element by element;
                // passed as is, the whole array would be a single argument. With text "{0} + {1}"
                // and values 3 and 4, the line reads "3 + 4".
                string text = string.Format(question.template.text, question.values.Cast<object>().ToArray());
                // One answer per subquestion, in sqList order; these same answers are given back
                // below as the player's own.
                List<int> answers = question.sqList.Select(x => x.answer).ToList();
                Console.WriteLine("Question " + question.id + ": " + text + " answered " + string.Join(", ", answers));
                // The float list holds 2 for each answer, then their total last: two answers give
                // 2, 2, 4.
                questions.AnswerQuestion(question, true, answers, answers.Select(x => 2f).Concat(new[] { 2f * answers.Count }).ToList(), 1);
            }

            // Started as a coroutine; the operations below are read right away, without waiting
            // for it.
            game.StartCoroutine(StatisticInterface.GetInstance().DownloadSubtopicStatistic(player));
            foreach (Operation operation in StatisticInterface.GetInstance().GetOperations(true, player))
            {
                Console.WriteLine("Operation " + operation.LocalisedName + ": " + operation.LevelsCovered + " of " + operation.LevelsTotal + " levels covered");
                // Levels are looked up by the operation's localised name.
                foreach (Level level in StatisticInterface.GetInstance().GetLevels(operation.LocalisedName, player, true, false, 0))
                {
                    Console.WriteLine("  level " + level.LevelNumber + ": " + level.Stars + " stars, subtopics " + string.Join(", ", level.SubtopicStats.Select(x => x.LocalisedName + " (" + x.AnswersCount + " answers)")));
                }
            }

            // Stops the server started at the top of Main.
            BackendServer.Stop();
        }
    }
}
