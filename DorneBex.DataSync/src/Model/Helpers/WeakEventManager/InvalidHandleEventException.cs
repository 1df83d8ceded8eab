/*
 * Exception that wraps a TargetParameterCountException as its inner exception and carries its own
 * message.
 */
using System;
using System.Reflection;

namespace DorneBex.DataSync.Model.Helpers.WeakEventManager;

internal class InvalidHandleEventException : Exception
{
    public InvalidHandleEventException(string message, TargetParameterCountException targetParameterCountException) 
        : base(message, targetParameterCountException) { }
}
