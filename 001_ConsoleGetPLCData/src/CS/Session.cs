using System;
using System.Net.Sockets;

namespace ConsoleGetPLCData.CS
{
    /// <summary>
    /// One client connected to the TCP server: its socket, the id the session table keys it by (the
    /// socket handle, as FindSession looks it up), the datagram text not yet resolved, the receive
    /// buffer it was read from, and how the client left.
    /// </summary>
    public class Session : ICloneable
    {
        /// <summary>
        /// How a client left: it closed the connection, or the connection failed.
        /// </summary>
        public enum ExitType
        {
            NormalExit,
            ExceptionExit
        }

        private Socket _cliSock;
        private SessionId _id;
        private string _datagram;
        private byte[] _dataBuffer;
        private ExitType _exitType;

        public Session(Socket cliSock)
        {
            _cliSock = cliSock;
            _id = new SessionId((int)cliSock.Handle);
        }

        public SessionId ID
        {
            get { return _id; }
        }

        public Socket ClientSocket
        {
            get { return _cliSock; }
        }

        public string Datagram
        {
            get { return _datagram; }
            set { _datagram = value; }
        }

        public byte[] DataBuffer
        {
            get { return _dataBuffer; }
            set { _dataBuffer = value; }
        }

        public ExitType TypeOfExit
        {
            get { return _exitType; }
            set { _exitType = value; }
        }

        /// <summary>
        /// Shuts the connection down both ways and closes the socket.
        /// </summary>
        public void Close()
        {
            try
            {
                _cliSock.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            _cliSock.Close();
        }

        /// <summary>
        /// A copy that shares the socket, so each resolved datagram is raised with its own Datagram.
        /// </summary>
        object ICloneable.Clone()
        {
            return MemberwiseClone();
        }
    }
}
