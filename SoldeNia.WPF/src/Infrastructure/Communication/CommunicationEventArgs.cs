/*
 * Carries the address, text and message type of one communication event, set once when the event
 * is raised.
 */
using SoldeNia.WPF.Shared.Notifications;
using System;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class CommunicationEventArgs : EventArgs
    {
        public CommunicationEventArgs(string communicatorAddress, string data, MessageTypes dataType)
        {
            CommunicatorAddress = communicatorAddress;
            Data = data;
            // The dataType argument is exposed as MessageType.
            MessageType = dataType;
        }

        public string CommunicatorAddress { get; private set; }
        public string Data { get; private set; }
        public MessageTypes MessageType { get; private set; }
    }
}
