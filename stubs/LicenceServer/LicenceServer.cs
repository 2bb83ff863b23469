// Stand-in for the licence server, which is outside this project. A TCP server on 127.0.0.1 that
// answers the requests GarreTia sends, one request a connection, and keeps its sessions in memory,
// so a restart loses them. It always refuses licences.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public sealed class LicenceServer : IDisposable
    {
        #region Constants
        const string _TC = "LicenceServer";
        #endregion Constants

        #region Private Fields

        readonly string m_Customer;

        readonly Dictionary<string, Session> m_Sessions = new Dictionary<string, Session>();

        TcpListener m_Listener;

        Thread m_AcceptThread;

        #endregion Private Fields

        #region Public Constructor and Properties

        /// <summary>
        /// Listens on the given port of 127.0.0.1, or on a free one for port 0.
        /// </summary>
        public LicenceServer(int port, string customer)
        {
            m_Customer = customer;

            m_Listener = new TcpListener(IPAddress.Loopback, port);

            m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

            m_Listener.Start();

            m_AcceptThread = new Thread(AcceptLoop) { IsBackground = true };

            m_AcceptThread.Start();

            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Listening on port {0}", Port), _TC);
        }

        public int Port
        {
            get
            {
                return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            }
        }

        #endregion Public Constructor and Properties

        #region Public Methods

        public static void Main(string[] args)
        {
            using (var server = new LicenceServer(int.Parse(args[0], CultureInfo.InvariantCulture), args.Length > 1 ? args[1] : "Example Customer"))
            {
                Console.WriteLine("Licence server stand-in listening on 127.0.0.1:{0}", server.Port);

                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Stop()
        {
            m_Listener.Stop();

            m_AcceptThread.Join();
        }

        void IDisposable.Dispose()
        {
            Stop();
        }

        #endregion Public Methods

        #region Private Methods

        void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    return;
                }

                using (client)
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();

                        stream.ReadTimeout = 5000;

                        byte[] bytes = new byte[4096];

                        string request = Encoding.ASCII.GetString(bytes, 0, stream.Read(bytes, 0, bytes.Length)).Trim();

                        string reply = Answer(request);

                        Trace.WriteLine(request + " -> " + reply, _TC);

                        byte[] breply = Encoding.ASCII.GetBytes(reply);

                        stream.Write(breply, 0, breply.Length);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message, _TC);
                    }
                }
            }
        }

        /// <summary>
        /// A request is "COMMAND args", the args comma-separated; the answer is "OK payload" or
        /// "ERROR message".
        /// </summary>
        string Answer(string request)
        {
            int spacePos = request.IndexOf(' ');

            string command = (spacePos < 0 ? request : request.Substring(0, spacePos)).ToUpperInvariant();

            string[] args = spacePos < 0 ? new string[0] : request.Substring(spacePos + 1).Split(',');

            string Arg(int index)
            {
                return index < args.Length ? args[index].Trim() : string.Empty;
            }

            lock (m_Sessions)
            {
                switch (command)
                {
                    case "HELLO":
                        return "OK Hello from the licence server stand-in";
                    case "CONNECT":
                        string id = Guid.NewGuid().ToString("N");
                        m_Sessions[id] = new Session { App = Arg(0), User = Arg(1), DataSource = string.Empty };
                        return "OK " + id;
                    case "CUSTOMER":
                        return "OK " + m_Customer;
                    case "USAGE":
                        // The stand-in holds no licences, so none is used and none is free.
                        return "OK 0,0,0";
                    case "FEATURES":
                        return "ERROR Product " + Arg(0) + " is not licensed";
                    case "NAMEDUSERLICENSED":
                        return "OK false";
                    case "CONNECTIONCOUNT":
                        return "OK " + m_Sessions.Values.Count(s => s.User == Arg(0) && (Arg(1).Length == 0 || s.App == Arg(1))).ToString(CultureInfo.InvariantCulture);
                }

                Session session;
                switch (command)
                {
                    case "PING":
                    case "DISCONNECT":
                    case "GETLICENCE":
                    case "SETDATASOURCE":
                    case "LOCKDATASOURCE":
                    case "RELEASELOCK":
                    case "SETUSERID":
                        if (!m_Sessions.TryGetValue(Arg(0), out session))
                        {
                            return "ERROR Unknown connection";
                        }
                        break;
                    default:
                        return "ERROR Unknown request";
                }

                switch (command)
                {
                    case "DISCONNECT":
                        m_Sessions.Remove(Arg(0));
                        break;
                    case "GETLICENCE":
                        return "ERROR No licence is available for product " + Arg(1);
                    case "SETDATASOURCE":
                        session.DataSource = Arg(1);
                        session.HasLock = false;
                        break;
                    case "LOCKDATASOURCE":
                        if (session.DataSource.Length == 0)
                        {
                            return "ERROR No data source set";
                        }
                        Session holder = m_Sessions.Values.FirstOrDefault(s => s.HasLock && s.DataSource == session.DataSource && s != session);
                        if (holder != null)
                        {
                            return "ERROR Data source " + session.DataSource + " is locked by " + holder.User;
                        }
                        session.HasLock = true;
                        break;
                    case "RELEASELOCK":
                        session.HasLock = false;
                        break;
                    case "SETUSERID":
                        session.User = Arg(1);
                        break;
                }
                return "OK";
            }
        }

        #endregion Private Methods

        sealed class Session
        {
            public string App;

            public string User;

            public string DataSource;

            public bool HasLock;
        }
    }
}
