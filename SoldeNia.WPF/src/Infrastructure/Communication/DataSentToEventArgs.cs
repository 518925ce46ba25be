/*
 * Event data for text sent from one named party to another, tagged as Transmit, with the target
 * kept in SentTo.
 */
using SoldeNia.WPF.Shared.Notifications;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class DataSentToEventArgs : CommunicationEventArgs
    {
        public DataSentToEventArgs(string sentFrom, string sentTo, string data) : base(sentFrom, data, MessageTypes.Transmit)
        {
            SentTo = sentTo;
        }

        public string SentTo { get; private set; }
    }
}
