/*
 * Declares a static StateController that holds only the DataState enum, naming stages from nothing
 * loaded to saved questions.
 */
using Syranex.Core;
using Syranex.Sdk.DataLayer;

using UnityEngine;

namespace Syranex.Sdk.BusinessLogicLayer
{
    public static class StateController
    {
        public enum DataState
        {
            None,
            Downloaded,
            SubtopicsSaved,
            TemplatesSaved,
            QuestionsSaved
        }
    }
}
