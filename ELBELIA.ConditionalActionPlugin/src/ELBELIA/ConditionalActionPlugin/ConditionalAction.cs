/*
 * Carries out one step of a conditional action statement, chosen by Type: running a script,
 * opening, closing or cycling a gate actuator, waiting, or scheduling a cycle of the attached
 * parent. The string fields are read per type: PrimaryValue is the script argument, actuator name
 * or delay in milliseconds, AdditionalValue1 the actuator index and SecondaryValue the actuation
 * kind. Execute completes only after actuations and delays finish, but a Cycle step returns at
 * once.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices;
using ELBELIA.Devices.Actuators;
using Microsoft.Extensions.Logging;

namespace ELBELIA.ConditionalActionPlugin
{
    public class ConditionalAction
    {
        public string AdditionalValue1 { get; set; }

        public string PrimaryValue { get; set; }

        public string SecondaryValue { get; set; }

        public ConditionalActionType Type { get; set; }

        public async Task Execute(ConditionalActionAttachment conditionalActionAttachment, ConditionalActionStatement conditionalActionStatement, ILogger? logger)
        {
            switch (Type)
            {
                case ConditionalActionType.RunScript:
                    conditionalActionAttachment.RunScript(PrimaryValue);
                    break;

                case ConditionalActionType.Actuate:
                    logger?.LogInformation("Executing conditional action to actuate {0}:{1} {2}", PrimaryValue, AdditionalValue1, SecondaryValue);
                    IGateActuator? matchingActuator;

                    if (!AdditionalValue1.Equals(string.Empty))
                    {
                        // A non-numeric index leaves matchingIndex at 0, so "abc" selects the same
                        // actuator as an empty index.
                        int.TryParse(AdditionalValue1, out var matchingIndex);
                        matchingActuator = conditionalActionAttachment.FindMatchingActuator(PrimaryValue, matchingIndex);
                    }
                    else
                    {
                        matchingActuator = conditionalActionAttachment.FindMatchingActuator(PrimaryValue, 0);
                    }

                    if (matchingActuator != null)
                    {
                        // One second is added to the actuator's own transition or cycle time, so
                        // an OpenTransitionTime of 2000 gives a 3000 ms limit.
                        const int tolerance = 1000;
                        Task actuateTask;
                        int timeout;

                        // 0 opens, 1 closes and any other number cycles; a non-numeric
                        // SecondaryValue throws FormatException before any actuation starts.
                        var actionType = Convert.ToInt32(SecondaryValue);
                        if (actionType == 0)
                        {
                            actuateTask = matchingActuator.Open();
                            timeout = matchingActuator.OpenTransitionTime + tolerance;
                        }
                        else if (actionType == 1)
                        {
                            actuateTask = matchingActuator.Close();
                            timeout = matchingActuator.CloseTransitionTime + tolerance;
                        }
                        else // 2 is a custom cycle event, wait for the entire cycle of the actuator to timeout, rather than
                        // an open or close transition time.
                        {
                            actuateTask = matchingActuator.Cycle();
                            timeout = matchingActuator.CycleTime + tolerance;
                        }

                        logger?.LogDebug("Awaiting actuation for '{0}'", matchingActuator.Name);

                        try
                        {
                            using var cancellationTokenSource = new CancellationTokenSource(timeout);

#pragma warning disable CA2016
                            // The token stops only this wait; the actuation task itself is never
                            // given the token.
                            await actuateTask.WithCancellation(cancellationTokenSource.Token);
#pragma warning restore CA2016

                            logger?.LogDebug("Completed conditional actuation on '{0}'", matchingActuator.Name);
                        }
                        catch (Exception ex)
                        {
                            // The catch handles both a timeout and a failed actuation; an error is
                            // logged only when the actuation task itself faulted, while the
                            // warning, the RaiseWarning notice and the pending reset happen in
                            // either case.
                            if (actuateTask.Exception != null)
                            {
                                logger?.LogError(ex,"Failed to actuate '{Actuator}'", matchingActuator.Name);
                            }

                            logger?.LogWarning("Timeout waiting for '{0}' actuation: {1}. {2}", matchingActuator.Name, actuateTask, actuateTask.Exception);
                            conditionalActionAttachment.RaiseWarning(string.Format(Properties.Resources.ConditionalAction_Execute_Conditional_action___0___failed_because_actuation_of___1___did_not_complete,
                                conditionalActionStatement.Name, matchingActuator.Name));

                            // reset the actuator pending property
#pragma warning disable CA1416
                            matchingActuator.ResetPending();
#pragma warning restore CA1416
                        }
                    }
                    else
                    {
                        logger?.LogError("Failed to find actuator '{0}' to conditional actuate '{1}'", PrimaryValue, SecondaryValue);
                    }
                    break;

                case ConditionalActionType.Delay:
                    // Any PrimaryValue containing "Random" picks a delay from 300 to 5299 ms,
                    // since Random.Next excludes its upper bound; the generator is seeded from the
                    // current millisecond.
                    if (PrimaryValue.Contains("Random"))
                    {
                        var rnd = new Random(DateTime.Now.Millisecond);
                        var delayTime = rnd.Next(300, 5300);
                        logger?.LogInformation("Executing delay {Delay} ms", delayTime);
                        await Task.Delay(delayTime);
                    }
                    else
                    {
                        // Otherwise PrimaryValue must be an integer count of milliseconds; a
                        // negative value other than -1 makes Task.Delay throw.
                        var delayTime = Convert.ToInt32(PrimaryValue);
                        logger?.LogInformation("Executing delay {Delay} ms", delayTime);
                        await Task.Delay(delayTime);
                    }
                    break;

                case ConditionalActionType.Cycle:
                    logger?.LogInformation("Executing before cycle delay {PrimaryValue} ms", PrimaryValue);
                    var delay = Convert.ToInt32(PrimaryValue);
                    // The delay and the parent cycle run in the background, so Execute returns
                    // before the cycle starts and exceptions from it do not reach the caller.
                    Task.Run(async () =>
                    {
                        await Task.Delay(delay);
                        await conditionalActionAttachment.AttachedParent.Cycle();
                    }).SafeFireAndForget();
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
