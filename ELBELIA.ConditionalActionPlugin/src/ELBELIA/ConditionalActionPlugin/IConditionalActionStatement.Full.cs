namespace ELBELIA.ConditionalActionPlugin;

using ELBELIA.Plugins;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;

public interface IConditionalActionStatement {
    List<ConditionalAction> Actions { get; set; }
    List<Condition> Conditions { get; set; }
    /// <summary>
    /// Stored as an integer so it serializes; read it back through GetEvaluationPoint.
    /// </summary>
    int EvaluationPoint { get; set; }
    bool IsActive { get; set; }
    string Name { get; set; }
    /// <summary>
    /// Returns the evaluation point.
    /// </summary>
    /// <remarks>
    /// This method is required because when serializing the objects, non-public properties (e.g., private, internal) 
    /// are not serialized by default. As a result, the integer might not be correctly deserialized into the matching EvaluationPoint.
    /// </remarks>
    EvaluationPoint GetEvaluationPoint();
    /// <summary>
    /// Initialize receives the same attachment type that Run later takes.
    /// </summary>
    void Initialize(ConditionalActionAttachment conditionalActionAttachment, ILoggerFactory loggerFactory);
    /// <summary>
    /// Run receives the cycle state (cycle, completed cycles, flush) that conditions on flush or
    /// cycle count test against.
    /// </summary>
    Task Run(ConditionalActionAttachment conditionalActionAttachment, int observer, int cycle, int completedCycles, bool flush);
    string Serialize();
}
