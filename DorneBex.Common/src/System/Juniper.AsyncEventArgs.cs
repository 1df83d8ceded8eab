/*
 * Lets an event raiser await every async handler run through HandleAsync and then see their
 * failures. The countdown starts at one, held by the raiser; each handler adds one and signals
 * when done, and WaitForHandlers releases the raiser's one and awaits zero.
 */
using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using DotNext.Threading;

namespace System;

public class AsyncEventArgs : EventArgs
{
    private readonly AsyncCountdownEvent _countdown = new(1);
    private       int                    _waiting;
    private       ImmutableList<ExceptionDispatchInfo> _errors = ImmutableList<ExceptionDispatchInfo>.Empty;

    public async ValueTask HandleAsync(Func<ValueTask> handler)
    {
        try
        {
            _countdown.AddCount();

            await handler().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Collected so one failing handler does not stop the wait; concurrent failures are
            // added lock-free.
            ImmutableInterlocked.Update(ref _errors, errors => errors.Add(ExceptionDispatchInfo.Capture(ex)));
        }
        finally
        {
            _countdown.Signal();
        }
    }

    internal async ValueTask WaitForHandlers()
    {
        if (Interlocked.Exchange(ref _waiting, 1) != 0)
        {
            throw new InvalidOperationException("AsyncEventArgs can only be awaited once");
        }

        _countdown.Signal();

        await _countdown.WaitAsync().ConfigureAwait(false);

        // One error is rethrown with its original stack; several are aggregated.
        switch (_errors.Count)
        {
            case 0:
                return;
            case 1:
                _errors[0].Throw();
                break;
            default:
                throw new AggregateException(_errors.Select(e => e.SourceException));
        }
    }
}
