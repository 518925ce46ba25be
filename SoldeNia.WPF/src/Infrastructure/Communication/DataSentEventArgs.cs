/*
 * Event data for text sent by a named source, tagged with MessageTypes.Transmit.
 */
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class DataSentEventArgs : CommunicationEventArgs
    {
        public DataSentEventArgs(string sentFrom, string data) : base(sentFrom, data, MessageTypes.Transmit)
        {
        }
    }
}
