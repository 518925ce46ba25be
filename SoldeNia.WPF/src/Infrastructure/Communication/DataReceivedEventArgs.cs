/*
 * Event data for text received from a named source, tagged with MessageTypes.Receive.
 */
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class DataReceivedEventArgs : CommunicationEventArgs
    {
        public DataReceivedEventArgs(string receivedFrom, string data) : base(receivedFrom, data, MessageTypes.Receive)
        {
        }
    }
}
