/*
 * Error event data that lets handlers choose retry, abort or ignore, and that can wrap another
 * ErrorEventArgs under a new message. When wrapped, the flags and Caption are read from the inner
 * args and writes pass down to them, so a choice made on the outer args reaches whoever holds the
 * inner ones. The button texts read the inner value first and fall back to their own, but writes
 * to them stay local.
 */
#nullable enable

using System;
using System.Diagnostics.CodeAnalysis;

namespace ELBELIA.Devices;

public class ErrorEventArgs : ExceptionEventArgs
{
    private bool _abort;
    private string? _abortText;
    private bool _canAbort;
    private bool _canRetry;
    private string? _caption;
    private bool _ignore;
    private string? _ignoreText;
    private bool _isWarning;
    private bool _retry;
    private string? _retryText;

    public ErrorEventArgs(string? message, Exception? innerException) : base(message, innerException)
    {
        Message = message;
        CanRetry = true;
        CanAbort = false;
    }

    public ErrorEventArgs(string? message) : this(message, null)
    {
    }

    /// <summary>
    /// The chained constructor sets CanRetry and CanAbort before InnerArgs is assigned, so those
    /// defaults land only in this object's fields and the getters then report the inner args'
    /// values.
    /// </summary>
    public ErrorEventArgs(ErrorEventArgs innerArgs, string? message) : this(message, innerArgs.Exception)
    {
        InnerArgs = innerArgs;
    }

    public bool Abort
    {
        get => InnerArgs is not null ? InnerArgs.Abort : _abort;
        set
        {
            // Writes recurse down the chain: in a chain of three, setting Abort on the outermost
            // writes every level's field.
            if (InnerArgs is not null)
                InnerArgs.Abort = value;
            _abort = value;
        }
    }

    public string? AbortText
    {
        get => InnerArgs?.AbortText ?? _abortText;
        set => _abortText = value;
    }

    public bool CanAbort
    {
        get => InnerArgs is not null ? InnerArgs.CanAbort : _canAbort;
        set
        {
            if (InnerArgs is not null)
                InnerArgs.CanAbort = value;
            _canAbort = value;
        }
    }

    public bool CanRetry
    {
        get => InnerArgs is not null ? InnerArgs.CanRetry : _canRetry;
        set
        {
            if (InnerArgs is not null)
                InnerArgs.CanRetry = value;
            _canRetry = value;
        }
    }

    public string? Caption
    {
        get => InnerArgs is not null ? InnerArgs.Caption : _caption;
        set
        {
            if (InnerArgs is not null)
                InnerArgs.Caption = value;
            _caption = value;
        }
    }

    public bool Ignore
    {
        get => InnerArgs is not null ? InnerArgs.Ignore : _ignore;
        set
        {
            if (InnerArgs is not null)
                InnerArgs.Ignore = value;
            _ignore = value;
        }
    }

    public string? IgnoreText
    {
        get => InnerArgs?.IgnoreText ?? _ignoreText;
        set => _ignoreText = value;
    }

    public bool IsWarning
    {
        // Reads the inner args' field rather than its property, so only one level is followed: in
        // a chain of three, the outermost reports the middle one's own flag.
        get => InnerArgs?._isWarning ?? _isWarning;
        set => _isWarning = value;
    }

    public bool Retry
    {
        get => InnerArgs is not null ? InnerArgs.Retry : _retry;
        set
        {
            if (InnerArgs is not null)
                InnerArgs.Retry = value;
            _retry = value;
        }
    }

    public string? RetryText
    {
        get => InnerArgs?.RetryText ?? _retryText;
        set => _retryText = value;
    }

    internal ErrorEventArgs? InnerArgs { get; }
}
