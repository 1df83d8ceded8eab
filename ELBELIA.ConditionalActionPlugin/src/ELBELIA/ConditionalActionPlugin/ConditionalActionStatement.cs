/*
 * Holds one conditional action: a name, an active flag, an integer evaluation point id, and
 * ordered lists of conditions and actions, stored as JSON through Newtonsoft. Initialize resolves
 * the id to an EvaluationPoint and passes it the attachment and this statement to check. Run then
 * tests the conditions in list order and, when they pass, runs the actions in order through
 * Execute. Only Initialize creates the logger, so before that, or for an inactive statement,
 * logging is skipped by the null-conditional calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ELBELIA.ConditionalActionPlugin.Properties;
using DorneBex.Mvvm;
using ELBELIA.Devices;
using ELBELIA.Devices.Actuators;
using ELBELIA.Devices.DeviceProperties;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELBELIA.ConditionalActionPlugin
{
    public class ConditionalActionStatement : IConditionalActionStatement
    {
        private ILogger _logger;
        public string Name { get; set; }

        public bool IsActive { get; set; }

        public int EvaluationPoint { get; set; }
        public List<Condition> Conditions { get; set; }
        public List<ConditionalAction> Actions { get; set; }

        public void Initialize(ConditionalActionAttachment conditionalActionAttachment, ILoggerFactory loggerFactory)
        {
            // An inactive statement skips every check, so it can be loaded even when its device,
            // scripts or actuators are missing.
            if (!IsActive)
            {
                return;
            }
            if (conditionalActionAttachment.AttachedParent == null)
            {
                throw new InvalidOperationException(string.Format(Resources.Conditional_Action___0___cannot_be_initialized_without_an_attached_device, Name));
            }
            _logger = loggerFactory.CreateLogger(GetType());
            var evaluationPoint = GetEvaluationPoint();
            evaluationPoint.Initialize(conditionalActionAttachment, this);
        }

        /// <summary>
        /// Looked up afresh on each call through the static registry and its fetch event; an id
        /// with no matching point makes First throw InvalidOperationException.
        /// </summary>
        public EvaluationPoint GetEvaluationPoint() => global::ELBELIA.ConditionalActionPlugin.EvaluationPoint.GetEvaluationPoint(EvaluationPoint);

        public string Serialize()
        {
            // Newtonsoft writes only the public properties, so the private logger is left out and
            // a deserialized statement must be initialized again before it logs.
            return JsonConvert.SerializeObject(this);
        }

        public async Task Run(ConditionalActionAttachment conditionalActionAttachment, int observer, int cycle,
            int completedCycles, bool flush)
        {
            if (!IsActive)
            {
                _logger?.LogDebug("Conditional action '{Action}' is inactive and will not be run", Name);
                return;
            }
            _logger?.LogInformation("Evaluating conditional action '{Action}'", Name);
            // A failing Or condition is passed over, a passing Or condition ends the checks and
            // runs the actions, and any other failing condition stops the statement. Example: for
            // A (passes), B (Or, fails), C (fails), A continues, B is skipped and C returns
            // without executing. An empty list runs the actions directly.
            foreach (var condition in Conditions)
            {
                if (!  await condition.IsSatisfied(GetEvaluationPoint(), conditionalActionAttachment, observer, cycle, completedCycles, flush, _logger))
                {
                    if (condition.LogicOperator == LogicOperators.Or)
                    {
                        continue;
                    }
                    _logger?.LogInformation("Conditional action '{Action}' did not meet the {Variable} condition", Name, condition.Variable);
                    return;
                }
                if (condition.LogicOperator == LogicOperators.Or)
                {
                    break;
                }
            }

            await Execute(conditionalActionAttachment);
        }

        public static ConditionalActionStatement Deserialize(string serialized)
        {
            return JsonConvert.DeserializeObject<ConditionalActionStatement>(serialized);
        }
        
        public static ConditionalActionStatement DeserializeFile(string file)
        {
            var serializedStr = File.ReadAllText(file);
            return Deserialize(serializedStr);
        }

        /// <summary>
        /// Actions run one at a time in list order; an exception from one propagates and the rest
        /// do not run.
        /// </summary>
        private async Task Execute(ConditionalActionAttachment conditionalActionAttachment)
        {
            foreach (var action in Actions)
            {
                await action.Execute(conditionalActionAttachment, this, _logger);
            }
            _logger?.LogDebug("Completed execution of conditional action '{Action}'", Name);
        }
    }
}
