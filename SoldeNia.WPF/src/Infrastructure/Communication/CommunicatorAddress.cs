/*
 * A string-to-string dictionary used as a communicator key, with a compact one-line text form.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    /// <summary>
    /// Use this class to identify your communicator when more than one is available
    /// and you need a specific one for sending or receiving.
    /// You may want a communicator to have special fields for identifying it.
    /// 
    /// e.g.
    /// CommunicatorAddress a = new CommunicatorAddress();
    /// a.Add("Site", "1774");
    /// a.Add("IP", "203.0.113.1");
    /// </summary>
    public class CommunicatorAddress : Dictionary<string, string>
    {
        public override string ToString()
        {
            // Pairs are written in enumeration order, e.g. keys A=1 and B=2 give "{A=1,B=2}"; an
            // empty address gives "{}".
            return "{" + string.Join(",", this.Select(kv => kv.Key + "=" + kv.Value).ToArray()) + "}";
        }
    }
}
