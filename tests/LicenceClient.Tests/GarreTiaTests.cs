using System;
using System.IO;
using System.Net;
using System.Reflection;
using LicenceClient;
using Stubs;
using Xunit;

// LicenceConfig3.xml is shared by every client, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenceClient.Tests
{
    /// <summary>
    /// One test a job of the library, each through IGarreTia against the licence server stand-in
    /// on localhost.
    /// </summary>
    public sealed class GarreTiaTests
    {
        const string Greeting = "Hello from the licence server stand-in";

        const string CustomerName = "Test Customer";

        static IGarreTia NewClient(LicenceServer server)
        {
            IGarreTia client = new GarreTia();
            client.OverrideConfig("127.0.0.1", server.Port);
            return client;
        }

        static int PortWithNothingListening()
        {
            var server = new LicenceServer(0, CustomerName);
            int port = server.Port;
            server.Stop();
            return port;
        }

        [Fact]
        public void Configuration_IsReadFromOrWrittenToLicenceConfig3AndOverridden()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LicenceConfig3.xml");
            // Null when the file does not exist, so the finally block then leaves no file behind.
            string saved = File.Exists(path) ? File.ReadAllText(path) : null;
            try
            {
                using (var server = new LicenceServer(0, CustomerName))
                {
                    File.WriteAllText(path, "<L3Config><Initialise Port='" + server.Port + "' Server='localhost' /></L3Config>");
                    using (IGarreTia client = new GarreTia())
                    {
                        Assert.Equal("127.0.0.1", client.Server);
                        Assert.Equal(server.Port, client.Port);
                        Assert.Equal(Greeting, client.Hello());

                        // With no arguments, OverrideConfig is expected to leave the values read
                        // from the file unchanged.
                        client.OverrideConfig();
                        Assert.Equal("127.0.0.1", client.Server);
                        Assert.Equal(server.Port, client.Port);

                        client.OverrideConfig("127.0.0.2", 1234);
                        Assert.Equal("127.0.0.2", client.Server);
                        Assert.Equal(1234, client.Port);
                    }
                }

                // With no file present, the client is expected to use port 777 and to write a new
                // file that names this machine's host as Server.
                File.Delete(path);
                using (IGarreTia client = new GarreTia())
                {
                    Assert.Equal(777, client.Port);
                    Assert.Contains("Server=\"" + Dns.GetHostName() + "\"", File.ReadAllText(path));
                }

                // A config element with no Initialise entry is expected to give port int.MinValue
                // and an empty server.
                File.WriteAllText(path, "<L3Config />");
                using (IGarreTia client = new GarreTia())
                {
                    Assert.Equal(int.MinValue, client.Port);
                    Assert.Equal(string.Empty, client.Server);
                }
            }
            finally
            {
                // Removes what the test wrote and restores the saved copy, if one existed.
                File.Delete(path);
                if (saved != null)
                {
                    File.WriteAllText(path, saved);
                }
            }
        }

        [Fact]
        public void Greeting_ComesFromTheServerOrTellsOfTheFailure()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                Assert.Equal(Greeting, client.Hello());
            }

            using (IGarreTia client = new GarreTia())
            {
                // With nothing listening, Hello is expected to return a fixed error text instead
                // of throwing.
                client.OverrideConfig("127.0.0.1", PortWithNothingListening());
                Assert.Equal("Internal error sending message to server!", client.Hello());
            }
        }

        [Fact]
        public void Session_ConnectsAndDisconnects()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                Assert.True(client.Connect("App", "alice"));
                Assert.True(client.IsConnected);
                Assert.Equal("alice", client.UserId);

                client.Disconnect();
                Assert.False(client.IsConnected);
                Assert.Equal(string.Empty, client.UserId);
                // After Disconnect, UserId is expected to be cleared and LastError to read as if a
                // call had been made without a connection.
                Assert.Equal("Not connected!", client.LastError);
            }

            using (IGarreTia client = new GarreTia())
            {
                client.OverrideConfig("127.0.0.1", PortWithNothingListening());
                Assert.False(client.Connect("App", "alice"));
                // A failed connect is expected to return false with a reason in LastError, not to
                // throw.
                Assert.False(string.IsNullOrEmpty(client.LastError));
            }
        }

        [Fact]
        public void Licence_IsRefusedWithTheServersReason()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                Assert.False(client.GetLicence(1, "Data"));
                Assert.Equal("Not connected!", client.LastError);

                client.Connect("App", "alice");
                Assert.False(client.GetLicence(1, "Data"));
                Assert.Equal("No licence is available for product 1", client.LastError);
                Assert.False(client.HaveLicence);
                Assert.Equal(string.Empty, client.CurrentString);
            }
        }

        [Fact]
        public void DataSourceLock_IsHeldByOneClientAtATime()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia first = NewClient(server))
            using (IGarreTia second = NewClient(server))
            {
                first.Connect("App", "alice");
                second.Connect("App", "bob");
                Assert.True(first.SetDataSource("Data"));
                Assert.True(second.SetDataSource("Data"));

                Assert.True(first.LockDataSource());
                Assert.True(first.HaveLock);
                // Asking again while holding the lock is expected to return true but to set
                // LastError to "Already have lock".
                Assert.True(first.LockDataSource());
                Assert.Equal("Already have lock", first.LastError);

                Assert.False(second.LockDataSource());
                Assert.Equal("Data source Data is locked by alice", second.LastError);
                Assert.False(second.HaveLock);

                first.ReleaseLock();
                Assert.False(first.HaveLock);
                Assert.True(second.LockDataSource());

                Assert.True(second.SetDataSource("Other"));
                Assert.False(second.HaveLock);
                Assert.True(first.LockDataSource());
            }
        }

        [Fact]
        public void LicenceCount_ReturnsTheTotalAndWritesUsedAndFree()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                int used = 5;
                int free = 5;
                Assert.Equal(0, client.LicenceCount(1, ref used, ref free));
                Assert.Equal(0, used);
                Assert.Equal(0, free);
                Assert.Equal(string.Empty, client.LastError);
            }
        }

        [Fact]
        public void Features_OfAnUnlicensedProductAreEmptyWithTheReason()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                Assert.Equal(string.Empty, client.Features(1));
                Assert.Equal("Product 1 is not licensed", client.LastError);
            }
        }

        [Fact]
        public void Customer_IsAskedOnceAndKept()
        {
            // Not in a using block because it is stopped mid-test; the second Customer call can
            // only succeed if the first answer is kept by the client.
            var server = new LicenceServer(0, CustomerName);
            using (IGarreTia client = NewClient(server))
            {
                Assert.Equal(CustomerName, client.Customer);

                server.Stop();
                Assert.Equal(CustomerName, client.Customer);
            }
        }

        [Fact]
        public void UserId_IsSetOnTheServer()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                client.Connect("App", "alice");
                client.UserId = "bob";

                Assert.Equal("bob", client.UserId);
                Assert.Equal(1, client.GetConnectionCount());
                Assert.Equal(0, client.GetConnectionCount("alice"));
            }
        }

        [Fact]
        public void NamedUsers_AreMinusOneWhenTheServerHasThemOff()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                Assert.Equal(-1, client.NamedUsers);
            }
        }

        [Fact]
        public void ConnectionCount_CountsTheUsersSessions()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia first = NewClient(server))
            {
                first.Connect("App", "carol");
                using (IGarreTia second = NewClient(server))
                {
                    second.Connect("App", "carol");
                    Assert.Equal(2, first.GetConnectionCount());
                    Assert.Equal(2, first.GetConnectionCount("carol", "App"));
                    Assert.Equal(0, first.GetConnectionCount("carol", "Other"));
                }
                Assert.Equal(1, first.GetConnectionCount());
            }
        }

        [Fact]
        public void Reconnect_AfterAServerRestartPutsBackTheDataSourceAndLock()
        {
            var server = new LicenceServer(0, CustomerName);
            int port = server.Port;
            using (IGarreTia client = NewClient(server))
            {
                client.Connect("App", "alice");
                client.SetDataSource("Data");
                Assert.True(client.LockDataSource());

                server.Stop();
                using (var restarted = new LicenceServer(port, CustomerName))
                using (IGarreTia other = NewClient(restarted))
                {
                    Assert.True(client.IsConnected);
                    Assert.True(client.HaveLock);
                    Assert.Equal("alice", client.UserId);

                    other.Connect("App", "bob");
                    other.SetDataSource("Data");
                    Assert.False(other.LockDataSource());
                    Assert.Equal("Data source Data is locked by alice", other.LastError);
                }
            }

            // A heartbeat that fires late, then polls while the server is down, keeps the data
            // source and lock for the reconnect.
            server = new LicenceServer(0, CustomerName);
            port = server.Port;
            using (IGarreTia client = NewClient(server))
            {
                client.Connect("App", "alice");
                client.SetDataSource("Data");
                Assert.True(client.LockDataSource());

                server.Stop();
                // GetField and GetMethod rely on these private names; if either is renamed, they
                // return null and the test fails with a NullReferenceException.
                typeof(GarreTia).GetField("m_TimeOfLastPoll", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(client, DateTime.Now.AddMinutes(-5));
                MethodInfo heartbeat = typeof(GarreTia).GetMethod("m_PollTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance);
                heartbeat.Invoke(client, new object[] { null, null });
                heartbeat.Invoke(client, new object[] { null, null });

                using (var restarted = new LicenceServer(port, CustomerName))
                {
                    Assert.True(client.IsConnected);
                    Assert.True(client.HaveLock);
                }
            }
        }

        [Fact]
        public void LastError_TellsWhyTheLastCallFailedAndClearsOnSuccess()
        {
            using (var server = new LicenceServer(0, CustomerName))
            using (IGarreTia client = NewClient(server))
            {
                client.Connect("App", "alice");
                Assert.False(client.LockDataSource());
                Assert.Equal("No data source set", client.LastError);

                // A successful Customer call is expected to clear the LastError left by the
                // refused lock.
                Assert.Equal(CustomerName, client.Customer);
                Assert.Equal(string.Empty, client.LastError);
            }
        }
    }
}
