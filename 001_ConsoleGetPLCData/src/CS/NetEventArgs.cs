/*
 * Wraps a Session in EventArgs so handlers of a network event can reach that client; the
 * constructor rejects null, so Client never returns null.
 */
#region Using directives

using System;
using System.Net.Sockets;
using System.Timers;

#endregion

namespace ConsoleGetPLCData.CS
{
    public class NetEventArgs : EventArgs
    {
        private Session _client;
        public NetEventArgs(Session client)
        {
            if (null == client)
            {
                throw new ArgumentNullException();
            }

            _client = client;
        }
        public Session Client
        {
            get { return _client; }
        }
      
    }
}
