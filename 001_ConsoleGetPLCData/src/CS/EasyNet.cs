/*
 * Declares a handler signature taking the sender and a NetEventArgs instance.
 */
using System.Net.Sockets;

namespace ConsoleGetPLCData.CS
{
    public delegate void NetEvent(object sender, NetEventArgs e);
}
