using System;
using CommunityToolkit.Mvvm.Messaging;

namespace CommunityToolkit.Mvvm.Messaging;

/// <summary>
/// Extension methods for <see cref="IMessenger"/> interface.
/// </summary>
public static class WeakReferenceMessengerExtensions
{
    /// <summary>
    /// Registers a recipient for a given type of message, if it is not already registered.
    /// </summary>
    /// <typeparam name="TMessage">The type of message to receive.</typeparam>
    /// <param name="messenger">The target messenger.</param>
    /// <param name="recipient">The recipient that will receive the messages.</param>
    /// <param name="handler">A method to invoke on the recipient when receiving a message of type <typeparamref name="TMessage"/>. It can be either an instance <see cref="MessageHandler{TRecipient,TMessage}"/> or a lambda expression.</param>
    /// <exception cref="ArgumentNullException">Thrown when either <paramref name="recipient"/> or <paramref name="handler"/> are <see langword="null"/>.</exception>
    /// <remarks>Using a lambda expression may result in the registration failing, if the lambda expression causes the generated class to implicitly capture a reference to the recipient (which would in turn cause the underlying runtime table to root it).</remarks>
    public static void RegisterSafe<TMessage>(this WeakReferenceMessenger messenger, object recipient, MessageHandler<object, TMessage> handler)
        where TMessage : class
    {
        // The check and the registration are two separate calls, so concurrent calls for the same
        // recipient and message type can both pass this check; callers should register from a
        // single thread.
        if (messenger.IsRegistered<TMessage>(recipient))
        {
            // Re-registering would throw for an existing recipient/message pair, so a repeat call
            // leaves the first handler in place and ignores the new one.
            return;
        }

        messenger.Register<TMessage>(recipient, handler);
    }
}
