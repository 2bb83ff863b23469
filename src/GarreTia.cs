/*
 * Talks to a licence server over short-lived TCP connections. Each request opens a connection to
 * the configured server and port, sends one ASCII command word with optional arguments, and splits
 * the reply into a status word and a payload, which are kept in m_LastReplyStatus and m_LastReply.
 * The interface members, all but Server, take m_ActivityLock and call a private counterpart, so
 * the private methods assume the lock is held and call one another freely. The server address
 * comes from an XML file in the common application data folder; if the file is missing it is
 * created with defaults. A System.Timers.Timer pings the server while connected, re-checks
 * licence, data source and lock after a late poll, and drives automatic reconnection, which
 * restores the application name, user, data source, lock and licence.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Xml;

namespace LicenceClient
{
    /// <summary>
    /// ClassInterfaceType.None keeps COM from generating a class interface, so COM clients reach
    /// this object only through the explicitly implemented IGarreTia members.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class GarreTia : IGarreTia, IDisposable
    {
        #region Constants
        /// <summary>
        /// Category string passed to the Trace.WriteLine calls below, so this client's output can
        /// be filtered.
        /// </summary>
        const string _TC = "GarreTia";

        /// <summary>
        /// File name only; Initialise joins it to the CommonApplicationData folder and creates the
        /// file if it does not exist.
        /// </summary>
        const string LicenceConfigFile = "LicenceConfig3.xml";

        /// <summary>
        /// Command words sent as the first token of a request; arguments follow after one space and
        /// are joined by commas, as in "GETLICENCE id,product,source".
        /// </summary>
        const string msgConnect = "CONNECT";

        const string msgCustomer = "CUSTOMER";

        const string msgCurrentString = "CURRENTSTRING";

        const string msgDisconnect = "DISCONNECT";

        const string msgGetLicence = "GETLICENCE";

        /// <summary>
        /// Sent with no arguments; Hello returns whatever payload comes back.
        /// </summary>
        const string msgHello = "HELLO";

        const string msgPing = "PING";

        const string msgReleaseLicence = "RELEASELICENCE";

        const string msgLockDatasource = "LOCKDATASOURCE";

        const string msgReleaseLock = "RELEASELOCK";

        const string msgSetDatasource = "SETDATASOURCE";

        /// <summary>
        /// Takes a product number, and the reply payload is "total,used,free".
        /// </summary>
        const string msgUsage = "USAGE";

        const string msgFeatures = "FEATURES";

        const string msgHaveLicence = "HAVELICENCE";

        const string msgSetUserId = "SETUSERID";

        /// <summary>
        /// This word and NAMEDUSERLIMIT are sent with no connection id or other arguments.
        /// </summary>
        const string msgNamedUserLicensed = "NAMEDUSERLICENSED";

        const string msgNamedUserLimit = "NAMEDUSERLIMIT";

        /// <summary>
        /// Takes "user,appName" and does not need a connection id.
        /// </summary>
        const string msgConnectionCount = "CONNECTIONCOUNT";


        /// <summary>
        /// Normal poll interval in milliseconds (two minutes); the Elapsed handler also treats a
        /// gap larger than this plus 15000 ms (135000 ms) as a late poll.
        /// </summary>
        const int nHeartbeat = 120000;

        /// <summary>
        /// Twenty-second interval used after a late poll or a failed reconnect, until a good poll
        /// switches back to nHeartbeat.
        /// </summary>
        const int nHeartbeatFast = 20000;

        /// <summary>
        /// Number of pings with the old connection id that AutoReconnect tries, 500 ms apart,
        /// before it asks for a new connection.
        /// </summary>
        const int AutoReconnectRetries = 4;

        #endregion Constants

        #region Private Fields

        /// <summary>
        /// Created only by AddPollTimer after a successful Initialise; Dispose stops it and sets it
        /// back to null, so ResetPollTimer tolerates null.
        /// </summary>
        System.Timers.Timer m_PollTimer;

        /// <summary>
        /// Set by every ResetPollTimer call; the Elapsed handler measures the gap from here to
        /// detect a late poll.
        /// </summary>
        DateTime m_TimeOfLastPoll;

        /// <summary>
        /// Set when a late poll is detected; the next full poll uses it to re-check licence, data
        /// source and lock against the server.
        /// </summary>
        bool m_RetestStateNextPoll;

        /// <summary>
        /// Set only after the configuration has been loaded and the server resolved, and never
        /// cleared, so the file is read at most once per instance.
        /// </summary>
        volatile bool m_IsInitialised;

        /// <summary>
        /// Cached licence state; HaveLicence(false) returns true from this without asking the
        /// server.
        /// </summary>
        bool m_HaveLicence;

        /// <summary>
        /// Product number of the held licence, or 0; HaveLicence returns false at once when it is
        /// below 1.
        /// </summary>
        int m_Product;

        bool m_HaveLock;

        /// <summary>
        /// -1 when named-user licensing is off or unknown, 0 when the limit query failed, otherwise
        /// the server's limit.
        /// </summary>
        int m_NamedUserLimit;

        /// <summary>
        /// Set for the duration of AutoReconnect; IsConnected skips reconnecting while it is set,
        /// and a nested AutoReconnect call only waits.
        /// </summary>
        volatile bool m_AttemptingReconnect;

        /// <summary>
        /// True only when the last exchange completed and its status word was OK,
        /// case-insensitively.
        /// </summary>
        volatile bool m_LastReplyStatus;

        string m_Server = string.Empty;

        /// <summary>
        /// int.MinValue means no usable configuration; Initialise and OverrideConfig set it.
        /// </summary>
        volatile int m_Port = int.MinValue;

        /// <summary>
        /// Id the server returned for CONNECT; blank means not connected, and most requests refuse
        /// to run or return early when it is blank.
        /// </summary>
        volatile string m_ConnectionId = string.Empty;

        string m_Customer = string.Empty;

        /// <summary>
        /// Cached CURRENTSTRING payload; cleared by ReleaseLicence, by DisconnectFromServer and
        /// whenever no licence is held.
        /// </summary>
        string m_CurrentString = string.Empty;

        /// <summary>
        /// This and m_AppName are what AutoReconnect passes to Connect when it opens a new
        /// connection.
        /// </summary>
        string m_UserId = string.Empty;

        string m_AppName = string.Empty;

        string m_DataSource = string.Empty;

        /// <summary>
        /// UseDefault means the server has not been asked yet; NamedUsers asks once and caches the
        /// answer until DisconnectFromServer resets it.
        /// </summary>
        TriState m_NamedUserLicensing = TriState.UseDefault;
        
        
        /// <summary>
        /// Most methods clear this on entry; SendMessage and TraceException fill it, so it
        /// describes only the latest call.
        /// </summary>
        volatile string m_LastError = string.Empty;

        /// <summary>
        /// Reply payload after the status word, trimmed; callers read it right after SendMessage
        /// returns true.
        /// </summary>
        volatile string m_LastReply = string.Empty;

        /// <summary>
        /// Serialises interface calls and the timer's poll so that only one request and state
        /// change runs at a time.
        /// </summary>
        object m_ActivityLock = new object();

        #endregion Private Fields

        #region Public Properties

        int IGarreTia.Port
        {
            get
            {
                int Result;
                lock (m_ActivityLock)
                {
                    Result = Port();
                }
        
                return Result;
            }
        }

        /// <summary>
        /// Unlike the other getters, this reads m_Server without taking m_ActivityLock.
        /// </summary>
        string IGarreTia.Server
        {
            get
            {
                return Server();
            }
        }

        string IGarreTia.LastError
        {
            get
            {
                string Result;
                lock (m_ActivityLock)
                {
                    Result = LastError();
                }
                return Result;
            }
        }

        /// <summary>
        /// Reading this property sends a PING and can trigger a full reconnect, so it costs at
        /// least one network round trip.
        /// </summary>
        bool IGarreTia.IsConnected
        {
            get
            {
                bool Result;
                lock (m_ActivityLock)
                {
                    Result = IsConnected();
                }
        
                return Result;
            }
        }

        /// <summary>
        /// Passes false, so a cached licence answers without a server request; only an uncached
        /// state is checked remotely.
        /// </summary>
        bool IGarreTia.HaveLicence
        {
            get
            {
                bool Result;
                lock (m_ActivityLock)
                {
                    Result = HaveLicence(false);
                }
                return Result;
            }
        }

        string IGarreTia.Customer
        {
            get
            {
                string Result;
                lock (m_ActivityLock)
                {
                    Result = Customer();
                }
                return Result;
            }
        }
        
        string IGarreTia.CurrentString
        {
            get
            {
                string Result;
                lock (m_ActivityLock)
                {
                    Result = CurrentString();
                }
                return Result;
            }
        }

        bool IGarreTia.HaveLock
        {
            get
            {
                bool Result;
                lock (m_ActivityLock)
                {
                    Result = HaveLock();
                }
                return Result;
            }
        }

        string IGarreTia.UserId
        {
            get
            {
                string Result;
                lock (m_ActivityLock)
                {
                    Result = UserId();
                }
                return Result;
            }
            // The setter sends SETUSERID; it does nothing but record an error when not connected.
            set
            {
                lock (m_ActivityLock)
                {
                    SetUserId(value);
                }
            }
        }

        /// <summary>
        /// The first read asks the server; later reads return the cached limit until disconnect.
        /// </summary>
        int IGarreTia.NamedUsers
        {
            get
            {
                int Result;
                lock (m_ActivityLock)
                {
                    Result = NamedUsers();
                }
                return Result;
            }
        }
        
        #endregion Public Properties

        #region Public Constructor and Destructor

        /// <summary>
        /// Forcing a collection and waiting for finalizers runs the finalizer of any unreachable
        /// earlier instance, which sends its DISCONNECT, before this instance loads its
        /// configuration. If Initialise fails here, AddPollTimer does nothing, and Connect retries
        /// both later.
        /// </summary>
        public GarreTia()
        {
            Trace.WriteLine("Licence client created", _TC);

            GC.Collect();

            GC.WaitForPendingFinalizers();

            Initialise();

            AddPollTimer();
        }

        /// <summary>
        /// Calls Dispose(false), which still takes the lock, stops the timer and sends DISCONNECT
        /// when a connection id is set.
        /// </summary>
        ~GarreTia()
        {
            Trace.WriteLine("Licence client finalised", _TC);

            Dispose(false);
        }

        #endregion Public Constructor and Destructor

        #region Private Properties

        int Port()
        {
            return m_Port;
        }

        string Server()
        {
            return m_Server;
        }

        string LastError()
        {
            return m_LastError;
        }

        #endregion Private Properties

        #region Public Methods

        string IGarreTia.Hello()
        {
            string Result;
            lock (m_ActivityLock)
            {
                Result = Hello();
            }
            return Result;
        }

        bool IGarreTia.Connect(string appName, string user)
        {
            bool Result;
            lock (m_ActivityLock)
            {
                Result = Connect(appName, user);
            }
            return Result;
        }

        void IGarreTia.Disconnect()
        {
            lock (m_ActivityLock)
            {
                DisconnectFromServer();
            }
        }

        bool IGarreTia.GetLicence(int product, string dataSource)
        {
            bool Result;
            lock (m_ActivityLock)
            {
                Result = GetLicence(product, dataSource);
            }
            return Result;
        }

        void IGarreTia.ReleaseLicence()
        {
            lock (m_ActivityLock)
            {
                ReleaseLicence();
            }
        }

        bool IGarreTia.LockDataSource()
        {
            bool Result;
            lock (m_ActivityLock)
            {
                Result = LockDataSource();
            }
            return Result;
        }

        void IGarreTia.ReleaseLock()
        {
            lock (m_ActivityLock)
            {
                ReleaseLock();
            }
        }

        bool IGarreTia.SetDataSource(string datasource)
        {
            bool Result;
            lock (m_ActivityLock)
            {
                Result = SetDataSource(datasource);
            }
            return Result;
        }

        int IGarreTia.LicenceCount(int product, ref int used, ref int free)
        {
            int Result;
            lock (m_ActivityLock)
            {
                Result = LicenceCount(product, ref used, ref free);
            }
            return Result;
        }

        string IGarreTia.Features(int product)
        {
            string Result;
            lock (m_ActivityLock)
            {
                Result = Features(product);
            }
            return Result;
        }

        int IGarreTia.GetConnectionCount(string user, string appName)
        {
            int Result;
            lock (m_ActivityLock)
            {
                Result = GetConnectionCount(user, appName);
            }
            return Result;
        }


        void IGarreTia.OverrideConfig(string server, int port)
        {
            lock (m_ActivityLock)
            {
                OverrideConfig(server, port);
            }
        }
        #endregion Public Methods

        #region Private and Internal Methods

        /// <summary>
        /// Finalization is suppressed first, so the finalizer does not repeat the disconnect.
        /// </summary>
        void IDisposable.Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Can run more than once: the timer is touched only while non-null, and a second
        /// DisconnectFromServer sends nothing because the id is already blank.
        /// </summary>
        internal void Dispose(bool disposing)
        {
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Dispose({0})", disposing), _TC);

            lock (m_ActivityLock)
            {
                if (m_PollTimer != null)
                {
                    m_PollTimer.Stop();

                    m_PollTimer.Dispose();

                    m_PollTimer = null;
                }
                DisconnectFromServer();
            }
        }

        /// <summary>
        /// Returns the reply payload without checking the status word, so an error payload is
        /// returned as well; if the exchange fails, the error text is returned.
        /// </summary>
        string Hello()
        {
            m_LastError = string.Empty;

            if (!SendMessage(msgHello))
            {
                m_LastError = "Internal error sending message to server!";
                return m_LastError;
            }

            return m_LastReply;
        }
        
        /// <summary>
        /// Returns false without network traffic when uninitialised or without a connection id.
        /// Otherwise it pings, and on failure runs AutoReconnect(true), which on failure clears all
        /// connection state, so the result is whether a connection id remains afterwards.
        /// </summary>
        bool IsConnected()
        {
            m_LastError = string.Empty;

            if ((!m_IsInitialised) || string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                return false;
            }

            bool PingWorked = false;
            try
            {
                if (SendMessage(msgPing + " " + m_ConnectionId) && m_LastReplyStatus)
                {
                    PingWorked = true;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            // Skipped while a reconnect is in progress, because AutoReconnect itself reaches this
            // method through ReleaseLock and HaveLicence.
            if (!PingWorked && (!m_AttemptingReconnect))
            {
                Trace.WriteLine("Ping failed so assuming disconnected", _TC);
                if (AutoReconnect())
                {
                    Trace.WriteLine("IsConnected - Auto-reconnected OK", _TC);
                }
                else
                {
                    Trace.WriteLine("IsConnected - Failed to auto-reconnect", _TC);
                }
            }

            return (!string.IsNullOrWhiteSpace(m_ConnectionId));
        }

        /// <summary>
        /// Asks HAVELICENCE unless a cached licence is enough. The payload is "flag,product":
        /// "TRUE,3" sets m_HaveLicence and m_Product to 3. A non-OK reply leads to IsConnected,
        /// which may reconnect under a new id, and then one more query. Any exception, such as from
        /// a payload with one field, is traced.
        /// </summary>
        bool HaveLicence(bool forceTest)
        {
            m_LastError = string.Empty;

            if (string.IsNullOrWhiteSpace(m_ConnectionId) || (m_Product < 1))
            {
                return false;
            }

            if (m_HaveLicence && !forceTest)
            {
                return true;
            }

            try
            {
                if (SendMessage(msgHaveLicence + " " + m_ConnectionId))
                {
                    if (m_LastReplyStatus)
                    {
                        var responseArray = m_LastReply.Split(",".ToCharArray());
                        m_HaveLicence = VarAsBool(responseArray[0]);
                        if (m_HaveLicence)
                        {
                            m_Product = VarAsInt(responseArray[1]);
                        }
                    }
                    else
                    {
                        m_LastError = m_LastReply;

                        if (IsConnected())
                        {
                            // Cleared before the retry, so if the second query fails the method
                            // reports no licence.
                            m_HaveLicence = false;

                            m_LastError = string.Empty;

                            if (SendMessage(msgHaveLicence + " " + m_ConnectionId))
                            {
                                if (m_LastReplyStatus)
                                {
                                    var responseArray = m_LastReply.Split(",".ToCharArray());
                                    m_HaveLicence = VarAsBool(responseArray[0]);
                                    if (m_HaveLicence)
                                    {
                                        m_Product = VarAsInt(responseArray[1]);
                                    }
                                }
                                else
                                {
                                    m_LastError = m_LastReply;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            // With no licence, the product and lock are reset, so later calls stop at the
            // m_Product check until GetLicence succeeds.
            if(!m_HaveLicence)
            {
                m_Product = 0;
                m_HaveLock = false;
            }
            
            return m_HaveLicence;
        }
        
        /// <summary>
        /// Returns true at once when a connection id exists, ignoring the arguments. Otherwise it
        /// sends "CONNECT app,user", and the reply payload becomes the connection id.
        /// ResetPollTimer at the end starts polling only when an id was stored.
        /// </summary>
        bool Connect(string appName, string user)
        {
            m_LastError = string.Empty;

            if (!string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                return true;
            }

            try
            {

                if (!Initialise())
                {
                    return false;
                }

                // AddPollTimer creates the timer only once, so calling Connect again after a
                // disconnect reuses it.
                AddPollTimer();
                
                if (SendMessage(msgConnect + " " + appName + "," + user))
                {
                    if (!m_LastReplyStatus)
                    {
                        m_LastError = "Failed to connect\r\n" + m_LastReply;
                        return false;
                    }
                    m_ConnectionId = m_LastReply;

                    m_UserId = user;

                    m_AppName = appName;
                }
                else
                {
                    m_LastError = "Failed connect to server";
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
            ResetPollTimer();

            return (!string.IsNullOrWhiteSpace(m_ConnectionId));
        }

        /// <summary>
        /// Needs no connection id; the first OK reply is cached, so later calls make no request. If
        /// configuration cannot be loaded it returns the literal text "Not connected" rather than
        /// an empty string.
        /// </summary>
        string Customer()
        {
            m_LastError = string.Empty;

            if (string.IsNullOrWhiteSpace(m_Customer))
            {
                try
                {
                    if (!Initialise())
                    {
                        return "Not connected";
                    }

                    if (SendMessage(msgCustomer))
                    {
                        if (m_LastReplyStatus)
                        {
                            m_Customer = m_LastReply;
                        }
                        else
                        {
                            m_LastError = m_LastReply;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
            }
            ResetPollTimer();

            return m_Customer;
        }

        /// <summary>
        /// Sends "GETLICENCE id,product,source". On an OK reply it records the licence, product and
        /// data source; only the local field is set, and no SETDATASOURCE is sent. Response is true
        /// only after an OK reply, so the return is true exactly in that case, and the poll
        /// countdown is restarted only then.
        /// </summary>
        bool GetLicence(int product, string dataSource)
        {
            bool Response = true;

            m_LastError = string.Empty;

            try
            {
                if (!Initialise())
                {
                    return false;
                }

                if(string.IsNullOrWhiteSpace(m_ConnectionId))
                {
                    m_LastError = "Not connected!";

                    return false;
                }

                if (SendMessage(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2},{3}", msgGetLicence, m_ConnectionId, product, dataSource)))
                {
                    if (m_LastReplyStatus)
                    {
                        m_HaveLicence = true;

                        m_Product = product;

                        m_DataSource = dataSource;
                    }
                    else
                    {
                        Response = false;
                        m_LastError = m_LastReply;
                    }
                }
                else
                {
                    Response = false;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);

                Response = false;
            }
            if (Response)
            {
                ResetPollTimer();
            }
            return (Response) ? m_HaveLicence : false;
        }

        /// <summary>
        /// The cached current string is cleared before the request, even if the release fails. On
        /// success the licence and lock flags drop, but m_Product is kept, so a later HaveLicence
        /// query still goes to the server.
        /// </summary>
        void ReleaseLicence()
        {
            m_LastError = string.Empty;

            if (!m_HaveLicence)
            {
                return;
            }

            try
            {
                m_CurrentString = string.Empty;

                if (SendMessage(msgReleaseLicence + " " + m_ConnectionId))
                {
                    if (m_LastReplyStatus)
                    {
                        ResetPollTimer();

                        m_HaveLicence = false;

                        m_HaveLock = false;
                    }
                    else
                    {
                        m_LastError = m_LastReply;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }

        /// <summary>
        /// Returns true with "Already have lock" in LastError when the flag is already set, without
        /// asking the server. It does not check that a data source is set; HaveLock does.
        /// </summary>
        bool LockDataSource()
        {
            m_LastError = string.Empty;

            if (string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                m_LastError = "Not connected!";
                return false;
            }

            if (m_HaveLock)
            {
                m_LastError = "Already have lock";
                return true;
            }

            try
            {
                if (SendMessage(msgLockDatasource + " " + m_ConnectionId))
                {
                    if (m_LastReplyStatus)
                    {
                        ResetPollTimer();

                        Trace.WriteLine("Datasource locked OK", _TC);

                        m_HaveLock = true;
                    }
                    else
                    {
                        Trace.WriteLine("Failed to lock datasource", _TC);

                        m_LastError = m_LastReply;
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            return m_HaveLock;
        }

        /// <summary>
        /// Follows the same pattern as HaveLicence: on a non-OK reply it checks the connection,
        /// which may reconnect under a new id, and retries once.
        /// </summary>
        void ReleaseLock()
        {
            m_LastError = string.Empty;

            if (!m_HaveLock || string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                return;
            }

            try
            {
                if (SendMessage(msgReleaseLock + " " + m_ConnectionId))
                {
                    if (m_LastReplyStatus)
                    {
                        ResetPollTimer();

                        m_HaveLock = false;
                    }
                    else
                    {
                        m_LastError = m_LastReply;

                        if (IsConnected())
                        {
                            m_LastError = string.Empty;

                            if (SendMessage(msgReleaseLock + " " + m_ConnectionId))
                            {
                                if (m_LastReplyStatus)
                                {
                                    ResetPollTimer();

                                    m_HaveLock = false;
                                }
                                else
                                {
                                    m_LastError = m_LastReply;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }
        
        /// <summary>
        /// Sends "SETDATASOURCE id,source". On success the lock flag is cleared, so a lock taken on
        /// the previous source is not reported for the new one.
        /// </summary>
        bool SetDataSource(string datasource)
        {
            m_LastError = string.Empty;

            if (string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                m_LastError = "Not connected!";
                return false;
            }

            try
            {
                if (SendMessage(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2}", msgSetDatasource, m_ConnectionId, datasource)))
                {
                    if (m_LastReplyStatus)
                    {
                        ResetPollTimer();

                        m_HaveLock = false;

                        m_DataSource = datasource;
                        
                        return true;
                    }
                    m_LastError = m_LastReply;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
            return false;
        }

        /// <summary>
        /// Reports false whenever no data source is recorded, even if the lock flag is still set.
        /// </summary>
        bool HaveLock()
        {
            if (string.IsNullOrWhiteSpace(m_DataSource))
            {
                return false;
            }

            return m_HaveLock;
        }

        /// <summary>
        /// used and free are zeroed first, so any failure leaves both at 0 and returns 0. A product
        /// below 1 means the current licence's product. A payload of "10,4,6" returns 10 with used
        /// 4 and free 6.
        /// </summary>
        int LicenceCount(int product, ref int used, ref int free)
        {
            m_LastError = string.Empty;

            used = 0;

            free = 0;

            if (product < 1)
            {
                product = m_Product;
            }

            try
            {
                if (SendMessage(string.Format(CultureInfo.InvariantCulture, "{0} {1}", msgUsage, product)))
                {
                    if (m_LastReplyStatus)
                    {
                        ResetPollTimer();

                        var responseArray = m_LastReply.Split(",".ToCharArray());

                        int total = VarAsInt(responseArray[0]);

                        used = VarAsInt(responseArray[1]);

                        free = VarAsInt(responseArray[2]);

                        return total;
                    }
                    m_LastError = m_LastReply;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
            return 0;
        }

        /// <summary>
        /// Like LicenceCount, a product below 1 falls back to m_Product; it returns the raw payload
        /// on success, or an empty string.
        /// </summary>
        string Features(int product)
        {
            m_LastError = string.Empty;

            if (product < 1)
            {
                product = m_Product;
            }

            try
            {
                if (SendMessage(string.Format(CultureInfo.InvariantCulture, "{0} {1}", msgFeatures, product)))
                {
                    if (m_LastReplyStatus)
                    {
                        ResetPollTimer();

                        return m_LastReply;
                    }
                    m_LastError = m_LastReply;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
            return "";
        }
        
        /// <summary>
        /// Asks only while a licence is held, and only once; a blank answer is not cached, so the
        /// next call asks again.
        /// </summary>
        string CurrentString()
        {
            m_LastError = string.Empty;

            if (!m_HaveLicence)
            {
                m_CurrentString = string.Empty;
                return m_CurrentString;
            }

            if (!string.IsNullOrWhiteSpace(m_CurrentString))
            {
                return m_CurrentString;
            }

            try
            {
                if (SendMessage(msgCurrentString + " " + m_ConnectionId))
                {
                    if (m_LastReplyStatus)
                    {
                        m_CurrentString = m_LastReply;
                        return m_CurrentString;
                    }
                    m_LastError = m_LastReply;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            m_CurrentString = string.Empty;
            return m_CurrentString;
        }

        /// <summary>
        /// Sends DISCONNECT when connected and ignores the outcome, then clears the connection
        /// state anyway. The data source, user, application name and customer are kept.
        /// ResetPollTimer with a blank id stops the timer without restarting it.
        /// </summary>
        void DisconnectFromServer()
        {
            m_LastError = string.Empty;

            if (!string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                try
                {
                    SendMessage(msgDisconnect + " " + m_ConnectionId);
                }
                catch (Exception ex)
                {
                    TraceException(ex);
                }
            }
            m_ConnectionId = string.Empty;

            m_HaveLicence = false;

            m_Product = 0;

            m_CurrentString = string.Empty;

            m_HaveLock = false;

            m_NamedUserLicensing = TriState.UseDefault;
            
            ResetPollTimer();
        }

        /// <summary>
        /// Returns the stored user only while connected; otherwise it returns an empty string and
        /// sets LastError.
        /// </summary>
        string UserId()
        {
	        m_LastError = string.Empty;

            if (string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                m_LastError = "Not connected!";
		        return string.Empty;
	        }

	        return m_UserId;
        }

        /// <summary>
        /// Sends "SETUSERID id,value"; on an OK reply it stores the new user and clears the lock
        /// flag.
        /// </summary>
        void SetUserId(string value)
        {
	        m_LastError = string.Empty;

            if (string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                m_LastError = "Not connected!";
		        return;
	        }

	        try
	        {
		        if (SendMessage(msgSetUserId + " " + m_ConnectionId + "," + value))
                {
			        if (m_LastReplyStatus)
                    {
				        ResetPollTimer();

				        m_HaveLock = false;

				        m_UserId = value;

				        return;
			        } 
		
			        m_LastError = m_LastReply;
		        }
	        
	        }
	        catch (Exception ex)
	        {
		        TraceException(ex);				
	        }
        }

        /// <summary>
        /// Runs the queries only while the state is UseDefault. Setting False and -1 first means a
        /// failed query is cached as "not licensed" until disconnect. If the server answers yes, it
        /// also asks NAMEDUSERLIMIT: replies "YES" then "25" return 25; a failed limit query leaves
        /// 0.
        /// </summary>
        int NamedUsers()
        {
	        m_LastError = string.Empty;

	        if (m_NamedUserLicensing == TriState.UseDefault)
            {
		        m_NamedUserLimit = -1;

		        m_NamedUserLicensing = TriState.False;

		        try
		        {
			        if (!Initialise())
			        {
				        return -1;
			        }

			        if (SendMessage(msgNamedUserLicensed))
			        {
				        if (m_LastReplyStatus)
				        {
					        if (VarAsBool(m_LastReply))
					        {
						        m_NamedUserLicensing = TriState.True;
					        }
				        }
                        else
                        {
					        m_LastError = m_LastReply;
				        }
			        }
		        }
                catch (Exception ex)
		        {
			        TraceException(ex);
		        }

		        if (m_NamedUserLicensing == TriState.True)
                {
			        m_NamedUserLimit = 0;

			        try
			        {
				        if (SendMessage(msgNamedUserLimit))
				        {
					        if (m_LastReplyStatus)
					        {
						        m_NamedUserLimit = VarAsInt(m_LastReply);
					        } 
                            else
                            {
						        m_LastError = m_LastReply;
					        }
				        }
			        }
			        catch (Exception ex)
			        {
				        TraceException(ex);
			        }
		        }
	        }
	        return m_NamedUserLimit;
        }

        /// <summary>
        /// A blank user falls back to the connected user; appName is sent as given. It returns 0 on
        /// any failure, which cannot be told apart from a count of zero.
        /// </summary>
        int GetConnectionCount(string user, string appName)
        {
			m_LastError = string.Empty;

			if (string.IsNullOrWhiteSpace(user))
			{
				user = m_UserId;
			}

			try
			{
			    if (SendMessage(msgConnectionCount + " " + user + "," + appName))
			    {
			        if (m_LastReplyStatus)
			        {
            			
			            ResetPollTimer();

			            return VarAsInt(m_LastReply);
			        } 
            		
			        m_LastError = m_LastReply;
			    }
			}
			catch (Exception ex)
			{
			    TraceException(ex);				
			}

			return 0;
        }

        /// <summary>
        /// A blank server or a negative port leaves that value unchanged. The server is not
        /// resolved here, and if configuration has not loaded yet, the next Initialise overwrites
        /// both values from the file.
        /// </summary>
        void OverrideConfig(string server, int port)
        {
            if (!string.IsNullOrWhiteSpace(server))
            {
                m_Server = server;
            }
            if (port >= 0)
            {
                m_Port = port;
            }
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Client now using server:{0}, port:{1}", m_Server, m_Port), _TC);

        }

        /// <summary>
        /// Does nothing before a successful Initialise or when the timer exists. The new timer is
        /// only armed by ResetPollTimer, which starts it only while connected.
        /// </summary>
        void AddPollTimer()
        {
            Trace.WriteLine("PSFL3Client: Adding poll timer");
            if (!m_IsInitialised)
            {
                return;
            }

            if (m_PollTimer != null)
            {
                return;
            }

            m_PollTimer = new System.Timers.Timer(nHeartbeat);

            m_PollTimer.AutoReset = true;

            m_PollTimer.Elapsed += m_PollTimer_Elapsed;

            ResetPollTimer();
        }

        /// <summary>
        /// The handler runs on a thread-pool thread. m_ConnectionId is checked without the lock, and
        /// again under it, so the poll is skipped when there is no connection, also after a
        /// Disconnect or Dispose that ran while the handler waited for the lock.
        /// </summary>
        void m_PollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                return;
            }

            // The cast applies to TotalSeconds before the multiplication, so the gap is counted in
            // whole seconds: 135.9 s gives 135000, which is not above the 135000 threshold.
            long millisecondsSinceLastPoll = (long)(DateTime.Now - m_TimeOfLastPoll).TotalSeconds * 1000;

            // A late tick does not ping. It marks state for re-testing and switches to 20 s
            // polling, so the next tick does the checks.
            if (millisecondsSinceLastPoll > nHeartbeat + 15000)
            {
                Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Last poll was {0} ticks ago at {1} so backing off.", millisecondsSinceLastPoll, m_TimeOfLastPoll), _TC);
                lock (m_ActivityLock)
                {
                    m_RetestStateNextPoll = true;

                    ResetPollTimer(true);
                }

                return;
            }

            try
            {
                lock (m_ActivityLock)
                {
                    if (string.IsNullOrWhiteSpace(m_ConnectionId))
                    {
                        return;
                    }

                    bool PingWorked = false;

                    // The ping result is kept for the reconnect decision below, after the re-tests
                    // have run on the current id.
                    if (SendMessage(msgPing + " " + m_ConnectionId) && m_LastReplyStatus)
                    {
                        PingWorked = true;
                    }

                    if (m_RetestStateNextPoll)
                    {
                        m_RetestStateNextPoll = false;

                        Trace.WriteLine("Testing that still have licence", _TC);

                        // Forces a server query, since the cached flag would otherwise answer
                        // true.
                        if (m_HaveLicence && !HaveLicence(true))
                        {
                            Trace.WriteLine("It would appear that we have lost our licence!", _TC);
                        }

                        Trace.WriteLine("Testing that still have datasource and lock", _TC);

                        if (!string.IsNullOrWhiteSpace(m_DataSource))
                        {
                            string dataSource = m_DataSource;

                            bool HadLock = m_HaveLock;

                            // The data source and lock are cleared before SetDataSource so the
                            // server sees a fresh set. The lock is only taken again if it was held
                            // before. When the ping failed, a failed set puts them back for the
                            // reconnect below.
                            m_DataSource = string.Empty;

                            m_HaveLock = false;

                            if (SetDataSource(dataSource))
                            {
                                if (HadLock)
                                {
                                    if (!LockDataSource())
                                    {
                                        Trace.WriteLine("It would appear that we have lost the lock on our datasource!", _TC);
                                    }
                                }
                            } 
                            else
                            {
                                Trace.WriteLine("It would appear that we have lost our datasource and lock!", _TC);

                                if (!PingWorked)
                                {
                                    m_DataSource = dataSource;

                                    m_HaveLock = HadLock;
                                }
                            }
                        }
                    }

                    // AutoReconnect(false) keeps the saved state on failure, so later fast polls
                    // can retry instead of the client losing its licence details.
                    if (!PingWorked)
                    {
                        Trace.WriteLine("Ping failed - assuming network connection was lost", _TC);

                        if (AutoReconnect(false))
                        {
                            Trace.WriteLine("Poll - Auto-reconnected OK", _TC);

                            ResetPollTimer(false);
                        }
                        else
                        {
                            Trace.WriteLine("Poll - Failed to auto-reconnect", _TC);

                            ResetPollTimer(true);
                        }
                    }
                    else
                    {
                        // A good ping returns to the normal two-minute interval, which also ends
                        // fast polling.
                        ResetPollTimer(false);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
        }

        /// <summary>
        /// Stopping and starting restarts the countdown, so every successful request delays the
        /// next ping by a full interval. Fast mode starts the timer even without a connection id,
        /// and the handler then returns at once; normal mode starts it only when connected.
        /// </summary>
        void ResetPollTimer(bool fastPoll)
        {
            m_TimeOfLastPoll = DateTime.Now;

            if (m_PollTimer == null)
            {
                return;
            }

            m_PollTimer.Stop();

            if (fastPoll)
            {
                Trace.WriteLine("Fast polling server...", _TC);

                m_PollTimer.Interval = nHeartbeatFast;

                m_PollTimer.AutoReset = true;

                m_PollTimer.Start();
            }
            else
            {
                m_PollTimer.Interval = nHeartbeat;
                
                m_PollTimer.AutoReset = true;

                if (!string.IsNullOrWhiteSpace(m_ConnectionId))
                {
                    m_PollTimer.Start();
                }
            }
        }

        void ResetPollTimer()
        {
            ResetPollTimer(false);
        }
        
        /// <summary>
        /// Loads configuration at most once. If the file is missing, it writes one with port 777
        /// and the local host name; otherwise it reads the Port and Server attributes of the
        /// Initialise element, and a missing attribute gives port 0 or an empty server. On any
        /// exception it resets both fields and returns false, so the next call tries again.
        /// </summary>
        bool Initialise()
        {
            if (m_IsInitialised)
            {
                return true;
            }

            try
            {
                string fname = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LicenceConfigFile);

                XmlDocument doc = new XmlDocument();

                if (!File.Exists(fname))
                {
                    m_Port = 777;

                    m_Server = Dns.GetHostName();

	                doc.LoadXml(string.Format(CultureInfo.InvariantCulture, "<L3Config><Initialise Port='{0}' Server='{1}' /></L3Config>", m_Port, m_Server));

                    doc.Save(fname);
                }
                else
                {
	                doc.Load(fname);

                    m_Port = VarAsInt(((XmlElement)doc.DocumentElement.SelectSingleNode("Initialise")).GetAttribute("Port"));

	                m_Server = VarAsStr(((XmlElement)doc.DocumentElement.SelectSingleNode("Initialise")).GetAttribute("Server"));
                }

                // Replaces a host name with one of its addresses before m_IsInitialised is set, so
                // every later TcpClient connects to a fixed address.
                ResolveServerIP();

                m_IsInitialised = true;
            }
            catch (Exception ex)
            {
                TraceException(ex);
                m_Port = int.MinValue;
                m_Server = string.Empty;
            }
            return m_IsInitialised;
        }
        
        /// <summary>
        /// Names containing ':' or starting with a digit are kept as they are. For other names the
        /// first address is taken, then replaced by each IPv4 address in turn, so the last IPv4
        /// address wins: [v6a, v4b, v4c] gives v4c. If resolution fails, the name is kept.
        /// </summary>
        void ResolveServerIP()
        {
	        Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Attempting to resolve server '{0}'...", m_Server), _TC);
	        try
            {
		        if (string.IsNullOrWhiteSpace(m_Server))
                {
			        return;
		        }
		
		        if (m_Server.Contains(":") || Char.IsDigit(m_Server[0]))
                {
			        return;
		        }

		        IPAddress usedAddress = null;

		        IPAddress[] addresses = Dns.GetHostEntry(m_Server).AddressList;
                
		        foreach (var address in addresses)
                {
			        Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Address: {0}  ({1})", address, address.AddressFamily));

			        if ((usedAddress == null) || (address.AddressFamily == AddressFamily.InterNetwork))
                    {
				        usedAddress = address;
			        }
		        }

		        if (usedAddress != null)
                {
			        m_Server = usedAddress.ToString();
		        }
	        }
	        catch (Exception ex)
	        {
		        TraceException(ex);
	        }
	        finally
            {
		        Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Server is resolved as '{0}'", m_Server), _TC);
	        }
        }
        
        /// <summary>
        /// Returns true when a request and reply were exchanged, whatever the status word; callers
        /// must check m_LastReplyStatus. Each call opens and closes its own TcpClient to
        /// m_Server:m_Port.
        /// </summary>
        bool SendMessage(string msg)
        {
            m_LastReplyStatus = false;

            m_LastReply = "SendMessage failed";

            // Configuration failure is reported by prepending this text to any existing error,
            // since there is no reply to show.
            if (!Initialise())
            {
                m_LastReply = "Unable to initialised connection to server";

                m_LastError = m_LastReply + "\r\n" + m_LastError;

                return false;
            }

            try
            {
                using (TcpClient client = new TcpClient(m_Server, m_Port))
                {
                    // Prepare to send message

                    LingerOption lingerOption = new LingerOption(false, 0);

                    // Linger is turned off, so disposing the client does not wait for unsent data.
                    client.LingerState = lingerOption;

                    byte[] bmsg = ASCIIEncoding.ASCII.GetBytes(msg);

                    // Send message

                    client.GetStream().Write(bmsg, 0, bmsg.Length);

                    client.GetStream().Flush();

                    // Receive response

                    Thread.Sleep(50);

                    // Reads are made into a 257-byte buffer, and the loop below keeps appending
                    // while the stream reports available data.
                    byte[] bytes = new byte[257];
                    
                    int i = client.GetStream().Read(bytes, 0, bytes.Length);

                    string response = ASCIIEncoding.ASCII.GetString(bytes, 0, i);

                    while (client.GetStream().DataAvailable)
                    {
                        i = client.GetStream().Read(bytes, 0, bytes.Length);

                        response += ASCIIEncoding.ASCII.GetString(bytes, 0, i);
                    }


                    // Parse out message and status

                    string status = null;

                    int spacePos = response.IndexOf(' ');

                    // Only a space at index 2 or later splits the reply: "OK 12345" gives status
                    // OK and payload 12345. "ERROR" alone, or " X", is taken whole as the status
                    // with an empty payload.
                    if (spacePos >= 2)
                    {
                        status = response.Substring(0, spacePos);

                        m_LastReply = response.Substring(spacePos + 1);
                    }
                    else
                    {
                        status = response;

                        m_LastReply = "";
                    }

                    if (!string.IsNullOrWhiteSpace(m_LastReply))
                    {
                        m_LastReply = m_LastReply.Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(status))
                    {
                        status = status.ToUpper(CultureInfo.InvariantCulture);
                    }

                    // The status was upper-cased above, so "ok" also counts as success.
                    m_LastReplyStatus = status == "OK";

                    // A non-OK reply copies its payload into LastError, so callers that also set
                    // m_LastError = m_LastReply change nothing.
                    if (!m_LastReplyStatus)
                    {
                        m_LastError = m_LastReply;
                    }

                    client.GetStream().Flush();

                    client.GetStream().Close();

                    Thread.Sleep(100);

                    return true;
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }
            return false;
        }
        
        /// <summary>
        /// Pings up to four times with the current id; an OK reply returns true and leaves state
        /// untouched. Otherwise it saves state, clears it, opens a new connection, then restores
        /// data source, lock and licence in that order. On failure, ResetIfFails chooses between
        /// clearing everything and restoring the saved fields.
        /// </summary>
        bool AutoReconnect(bool ResetIfFails)
        {
            Trace.WriteLine("Attempting auto-reconnect to licence service", _TC);

            // A nested call, for example from IsConnected inside a restore step, only waits 500 ms
            // and reports whether an id exists.
            if (m_AttemptingReconnect)
            {
                Trace.WriteLine("AutoReconnect() was re-enterred - backing off for 500ms...");

                Thread.CurrentThread.Join(500);

                return (!string.IsNullOrWhiteSpace(m_ConnectionId));
            }

            // Restarts the normal countdown so the timer does not fire again during the retries.
            ResetPollTimer();

            m_AttemptingReconnect = true;

            string savedAppName = m_AppName;

            string savedUserId = m_UserId;

            int savedProduct = m_Product;

            string savedDataSource = m_DataSource;

            bool savedHaveLock = m_HaveLock;

            string savedConnectionId = m_ConnectionId;

            try
            {
                for (int iTry = 0; iTry < AutoReconnectRetries; iTry++)
                {
                    if (SendMessage(msgPing + " " + m_ConnectionId) && m_LastReplyStatus)
                    {
                        return true;
                    }

                    Thread.Sleep(500);
                }

                // Clearing m_ConnectionId makes Connect send a new CONNECT instead of returning
                // early.
                m_AppName = string.Empty;

                m_UserId = string.Empty;

                m_Product = 0;

                m_DataSource = string.Empty;

                m_HaveLock = false;

                m_ConnectionId = string.Empty;

                if(Connect(savedAppName, savedUserId))
                {
                    Trace.WriteLine("Reconnected OK", _TC);

                    if(!string.IsNullOrWhiteSpace(savedDataSource))
                    {
                        ReleaseLock();

                        SetDataSource(savedDataSource);

                        if(savedHaveLock)
                        {
                            Trace.WriteLine("Trying to recover datasource lock", _TC);

                            LockDataSource();
                        }
                    }

                    // The saved product is requested again with the saved data source, after the
                    // data source and lock have been restored.
                    if (savedProduct != 0)
                    {
                        Trace.WriteLine("Trying to recover licence", _TC);
                        
                        GetLicence(savedProduct, savedDataSource);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);

                m_ConnectionId = string.Empty;
            }
            finally
            {
                m_AttemptingReconnect = false;
            }

            if (string.IsNullOrWhiteSpace(m_ConnectionId))
            {
                Trace.WriteLine("Failed to reconnect properly", _TC);

                if (ResetIfFails)
                {
                    Trace.WriteLine("Reseting licence client data", _TC);

                    DisconnectFromServer();
                }
                else
                {
                    // The old id and fields are restored, so IsConnected and later polls still see
                    // a connection and can try again.
                    Trace.WriteLine("Retaining current licence client data", _TC);

                    m_AppName = savedAppName;

                    m_UserId = savedUserId;

                    m_Product = savedProduct;

                    m_DataSource = savedDataSource;

                    m_HaveLock = savedHaveLock;

                    m_ConnectionId = savedConnectionId;

                    return false;
                }
            }

            return (!string.IsNullOrWhiteSpace(m_ConnectionId));
        }

        bool AutoReconnect()
        {
            return AutoReconnect(true);
        }
        
        /// <summary>
        /// null, DBNull and blank strings give 0; a conversion failure is traced, sets LastError
        /// and gives 0: "12" gives 12, "abc" gives 0.
        /// </summary>
        int VarAsInt(object v)
        {
            if (v == null)
            {
                return 0;
            }

            if (ReferenceEquals(v, DBNull.Value))
            {
                return 0;
            }

            try
            {
                if (v is string)
                {
                    if (string.IsNullOrWhiteSpace(Convert.ToString(v, CultureInfo.InvariantCulture)))
                    {
                        return 0;
                    }
                }

                return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            return 0;
        }

        /// <summary>
        /// DBNull gives an empty string; other values, including null, go through Convert.ToString,
        /// which returns an empty string for null.
        /// </summary>
        static string VarAsStr(object v)
        {
	        if (ReferenceEquals(v, DBNull.Value))
            {
		        return string.Empty;
	        }

	        return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// A string is true when it starts with T or Y, ignoring case, or is exactly "1" or "-1":
        /// "TRUE" and "yes" are true, while "0", "" and " TRUE" are false. Other types use
        /// Convert.ToBoolean.
        /// </summary>
        private static bool VarAsBool(object v)
        {
	        if (v is string)
	        {
		        string text = Convert.ToString(v, CultureInfo.InvariantCulture);

		        if (text.StartsWith("T", StringComparison.OrdinalIgnoreCase) || text.StartsWith("Y", StringComparison.OrdinalIgnoreCase) || (text == "1") || (text == "-1"))
                {
			        return true;
		        }

		        return false;
	        }
	        return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Besides tracing, it overwrites m_LastError with the exception message, which is what
        /// callers see through LastError after a caught failure.
        /// </summary>
        void TraceException(Exception ex)
        {   
	        Trace.WriteLine(ex.Message, _TC);

	        Trace.WriteLine(ex.StackTrace, _TC);

            m_LastError = ex.Message;
        }
        #endregion Private and Internal Methods

        /// <summary>
        /// Three-valued flag; UseDefault marks the named-user setting as not yet asked of the
        /// server.
        /// </summary>
        enum TriState
        {
            False = 0,
            True = 1,
            UseDefault = 2,
        }
    }
}
