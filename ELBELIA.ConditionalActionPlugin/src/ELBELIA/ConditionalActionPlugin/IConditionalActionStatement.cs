/*
 * Contract that DefaultEvaluationPoint.Initialize reads to validate a statement; EvaluationPoint
 * holds an integer id, not an EvaluationPoint instance.
 */
using System.Collections.Generic;
using ELBELIA.Alta.Core.Controls.Screens;

namespace ELBELIA.ConditionalActionPlugin
{
    public interface IConditionalActionStatement
    {
        string Name { get; set; }
        bool IsActive { get; set; }
        int EvaluationPoint { get; set; }
        /// <summary>The conditions.</summary>
        List<Condition> Conditions { get; set; }

        /// <summary>The actions.</summary>
        List<ConditionalAction> Actions { get; set; }
    }
}
