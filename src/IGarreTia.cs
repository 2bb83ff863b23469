/*
 * Declares the contract for a licence client, covering connecting, taking and releasing product
 * licences, locking a data source and reading counts and server settings; it is hidden from COM
 * and disposable.
 */
using System;
using System.Runtime.InteropServices;

namespace LicenceClient
{
	[ComVisible(false)]
	public interface IGarreTia : IDisposable
	{
		string LastError { get; }
		string Hello();

		bool IsConnected { get; }
		bool HaveLicence { get; }
		bool Connect(string appName, string user);
		void Disconnect();
		string Customer { get; }
		bool GetLicence(int product, string dataSource);
		void ReleaseLicence();

		bool LockDataSource();
		void ReleaseLock();
		bool SetDataSource(string dataSource);
		bool HaveLock { get; }

		/// <summary>
		/// Fills used and free through ref arguments alongside the returned int.
		/// </summary>
		int LicenceCount(int product, ref int used, ref int free);
		string Features(int product);
		
		string CurrentString { get; }
		string UserId { get; set; }
		int NamedUsers { get; }
		int GetConnectionCount(string user = "", string appName = "");
		/// <summary>
		/// Callers that omit arguments pass an empty server and Int32.MinValue as the port.
		/// </summary>
		void OverrideConfig(string server = "", int port = Int32.MinValue);
		int Port { get; }
		string Server { get; }
	}
}
