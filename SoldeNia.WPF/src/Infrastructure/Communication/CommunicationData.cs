/*
 * Describes what to send to a device as one or more text steps, each with a wait after sending,
 * plus an optional pattern. Plain strings and tuple arrays convert implicitly, and every
 * constructor ends in the sequence constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class CommunicationData : IEnumerable<Tuple<string, TimeSpan>>
    {
        /// <summary>
        /// A bare string waits 250 ms after sending.
        /// </summary>
        public CommunicationData(string data, string pattern = "")
            : this(data, TimeSpan.FromMilliseconds(250), pattern) { }

        public CommunicationData(string data, int waitAfterSendMs, string pattern = "")
            : this(data, TimeSpan.FromMilliseconds(waitAfterSendMs), pattern) { }

        public CommunicationData(string data, TimeSpan waitAfterSend, string pattern = "")
            : this(new[] { new Tuple<string, TimeSpan>(data, waitAfterSend) }, pattern) { }

        /// <summary>
        /// Integer waits are milliseconds; the Select is deferred, so each enumeration converts the
        /// caller's sequence again.
        /// </summary>
        public CommunicationData(IEnumerable<Tuple<string, int>> data)
            : this(data.Select(d => new Tuple<string, TimeSpan>(d.Item1, TimeSpan.FromMilliseconds(d.Item2))), "") { }

        public CommunicationData(IEnumerable<Tuple<string, TimeSpan>> data, string pattern = "")
        {
            this.data = data;
            Pattern = pattern;
            // Only the first step's wait is exposed; First throws InvalidOperationException on an
            // empty sequence, so at least one step is required.
            TimeToWait = data.First().Item2;
        }

        /// <summary>
        /// No constructor sets this; it stays default until a caller assigns it.
        /// </summary>
        public DateTime Created { get; set; }

        public string Pattern { get; }

        public TimeSpan TimeToWait { get; }

        public static implicit operator CommunicationData(string s)
        {
            return new CommunicationData(s);
        }

        public static implicit operator CommunicationData(Tuple<string, TimeSpan>[] s)
        {
            return new CommunicationData(s);
        }

        public static implicit operator CommunicationData(Tuple<string, int>[] s)
        {
            return new CommunicationData(s);
        }

        public IEnumerator<Tuple<string, TimeSpan>> GetEnumerator()
        {
            return data.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return data.GetEnumerator();
        }

        public override string ToString()
        {
            // Returns the text of the first step only, or empty.
            return data.FirstOrDefault()?.Item1 ?? string.Empty;
        }

        readonly IEnumerable<Tuple<string, TimeSpan>> data;
    }
}
