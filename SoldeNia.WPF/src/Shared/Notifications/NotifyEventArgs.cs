/*
 * Wraps a notification object for event handlers together with its message type and an optional
 * target type; Message is the object's text, or empty when the notification is null.
 */
using System;

namespace SoldeNia.WPF.Shared.Notifications;

public class NotifyEventArgs(object notification, MessageTypes messageType, Type typeToNotify) : EventArgs
{
    /// <summary>
    /// Leaves TypeToNotify null.
    /// </summary>
    public NotifyEventArgs(object notification, MessageTypes messageType) : this(notification, messageType, null)
    {
    }

    public string Message => Notification?.ToString() ?? string.Empty;
    public MessageTypes MessageType { get; } = messageType;
    public object Notification { get; } = notification;
    public Type TypeToNotify { get; } = typeToNotify;

    public override string ToString()
    {
        return Message;
    }
}
