/*
 * Keeps the ordered list of receiver commands awaiting replies and routes each incoming reply
 * through them. The list is an immutable snapshot replaced atomically, so HandleReply and
 * PendingCount read a consistent copy while handlers are added or removed on other threads.
 * EnableHandler builds a handler whose reply callback parses the data, removes the handler when
 * the command completes or fails, and reports the outcome through the constructor's completion
 * callback. Clear and Dispose fail each pending handler with OperationCanceledException and
 * dispose it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using DorneBex.Gis.Devices.Commands;
using Microsoft.Extensions.Logging;

namespace DorneBex.Gis.Devices;

public sealed class ReceiverCommandList : IDisposable
{
    private readonly Action<ReceiverCommand, ReceiverReplyArgs, DeviceCommandResult> _commandCompleted;
    private readonly ILogger _logger;
    private ImmutableList<CommandHandler> _handlers = ImmutableList<CommandHandler>.Empty;
    
    public ReceiverCommandList(ILogger<ReceiverCommandList> logger, Action<ReceiverCommand, ReceiverReplyArgs, DeviceCommandResult> commandCompleted)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _commandCompleted = commandCompleted ?? throw new ArgumentNullException(nameof(commandCompleted));
    }
    public int PendingCount => _handlers.Count;

    public void Dispose()
    {
        Clear();
    }

    public void Clear()
    {
        ImmutableInterlocked.Update(ref _handlers, h =>
        {
            foreach (var handler in h)
            {
                handler.TrySetException(new OperationCanceledException("Clearing command list"));
                handler.Dispose();
            }

            return h.Clear();
        });
    }

    /// <summary>
    /// Returns the already pending handler for the command if there is one. A command with no reply
    /// gets a handler that is completed at once and never listed.
    /// </summary>
    public CommandHandler EnableHandler(ReceiverCommand command, bool insert = true, Action<ReceiverCommand>? onTimeout = null)
    {
        CommandHandler? possibleExistingHandler = _handlers.FirstOrDefault(h => h.Command == command);
        if (possibleExistingHandler != null)
        {
            _logger.LogWarning("Command handler for {0} already exists.  Using existing result",command.CommandId);
            return possibleExistingHandler;
        }

        if (!command.HasReply)
        {
            var autoCompleteHandler = new CommandHandler(command, null, null);
            autoCompleteHandler.TryComplete();
            return autoCompleteHandler;
        }
        // The timeout callback removes the handler before notifying the caller, so later replies
        // are no longer offered to it.
        var handler = new CommandHandler(command, h =>
        {
            RemoveHandler(h);
            onTimeout?.Invoke(h.Command);
        }, (innerHandler, args) =>
        {
            if (args.Handled)
            {
                _logger.LogError("Command handler should not have been invoked, as it was handled previously.");
                return;
            }

            // Unhandled and PartiallyHandled leave the reply for other handlers, while Handled
            // claims it and the command keeps waiting. Complete claims the reply and finishes the
            // command. CompleteWithRemainder finishes the command but leaves Handled false so the
            // rest can reach other handlers. Failed finishes the command with a
            // ReceiverCommandFailedException.
            ParseResult parseResult = command.TryParse(args);
            switch(parseResult)
            {
                case ParseResult.Unhandled:
                case ParseResult.PartiallyHandled:
                    args.Handled = false;
                    break;
                case ParseResult.Handled:
                    args.Handled = true;
                    break;
                case ParseResult.Complete:
                case ParseResult.CompleteWithRemainder:
                    args.Handled = parseResult == ParseResult.Complete;
                    _logger.LogDebug("Completed {0} in {1} ms", innerHandler.Command, innerHandler.Command.Elapsed.TotalMilliseconds);
                    RemoveHandler(innerHandler);
                    innerHandler.TryComplete();
                    _commandCompleted(innerHandler.Command, args, innerHandler.Result);
                    break;
                case ParseResult.Failed:
                {
                    args.Handled = false;
                    var message = $"Command {command} failed parsing data [{args}]";
                    _logger.LogWarning(message);
                    RemoveHandler(innerHandler);
                    innerHandler.TrySetException(new ReceiverCommandFailedException(message, command));
                    _commandCompleted(innerHandler.Command, args, innerHandler.Result);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // When the parse left unconsumed bytes, the reply is narrowed to just those bytes
            // before the next handler sees it.
            if (args.UnhandledData.Count > 0)
            {
                args.UpdateToUnhandledData();
                _logger.LogWarning("'{0}' unhandled data after being parsed by {1}", args, command);
            }
        });
        // With insert true the new handler goes to the front of the list, so it sees replies
        // before older ones.
        AddHandler(command, handler, insert);
        // AddHandler skips a duplicate if another thread listed the same command first. In that
        // case this new handler is disposed and the listed one is returned.
        var pendingHandler = _handlers.FirstOrDefault(h => h.Command == command);
        if (pendingHandler != null && pendingHandler != handler)
        {
            handler.Dispose();
            return pendingHandler;
        }
        return handler;
    }

    public IEnumerable<CommandHandler> FindMatchingHandlers(Func<ReceiverCommand, bool> predicate)
    {
       return _handlers.Where(h => predicate(h.Command));
    }

    /// <summary>
    /// Offers the reply to handlers in list order and stops at the first one that marks it handled.
    /// </summary>
    public void HandleReply(ReceiverReplyArgs reply)
    {
        foreach (var handler in _handlers)
        {
            handler.HandleReply(reply);
            if (reply.Handled)
            {
                return;
            }
        }
    }

    internal void RemoveHandler(CommandHandler handler)
    {
        // Update returns false when the list did not change, meaning the handler was already
        // removed or never added, such as a handler for a command without a reply.
        if (ImmutableInterlocked.Update(ref _handlers, h => h.Remove(handler)))
        {
            _logger.LogTrace("Removed pending command: {0}", handler.Command.CommandId);
        }
        else
        {
            _logger.LogDebug("Command {0} was not pending", handler.Command.CommandId);
        }
    }

    private void AddHandler(ReceiverCommand command, CommandHandler handler, bool insert = true)
    {
        _logger.LogTrace("Pending command: {0}", command.CommandId);
        bool alreadyAdded = false;
        ImmutableInterlocked.Update(ref _handlers, handlers =>
        {
            if (!handlers.Any(h => command == h.Command))
            {
                if (!insert)
                {
                    return handlers.Add(handler);
                }

                return handlers.Insert(0, handler);
            }

            alreadyAdded = true;
            return handlers;
        });
        if (alreadyAdded)
        {
            _logger.LogWarning("The command {0} already has an outstanding handler", command);
        }
    }
}
