// Stands in for SQL Server: listens for TDS clients (System.Data.SqlClient) on 127.0.0.1 and hands every
// statement and procedure call to MariaDB. Usage: SqlServerStandIn [port=1433] [mariadb host=127.0.0.1] [mariadb port=3306]
// Set SQLSERVER_STANDIN_LOG=1 to log every statement sent to MariaDB on stderr.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

static class Program
{
	public static bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_LOG") == "1";

	static int Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
		string dbHost = args.Length > 1 ? args[1] : "127.0.0.1";
		int dbPort = args.Length > 2 ? int.Parse(args[2]) : 3306;
		Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

		var listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine($"SQL Server stand-in: TDS on 127.0.0.1:{port}, MariaDB at {dbHost}:{dbPort}");
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			client.NoDelay = true;
			var session = new Session(client, dbHost, dbPort);
			new Thread(session.Run) { IsBackground = true, Name = "tds-session" }.Start();
		}
	}

	public static void Log(string text)
	{
		Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {text}");
	}
}
