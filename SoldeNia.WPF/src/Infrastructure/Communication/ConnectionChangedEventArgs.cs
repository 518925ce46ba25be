/*
 * Carries the address whose connection changed and whether it is now connected; both are set only
 * in the constructor.
 */
using System;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class ConnectionChangedEventArgs : EventArgs
    {
        public ConnectionChangedEventArgs(string address, bool isConnected)
        {
            Address = address;
            IsConnected = isConnected;
        }

        public string Address { get; private set; }
        public bool IsConnected { get; private set; }
    }
}
