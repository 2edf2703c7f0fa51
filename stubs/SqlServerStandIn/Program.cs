// Stand-in for SQL Server, for tests and the example only: it listens on 127.0.0.1, speaks the part of
// TDS that Mono's System.Data.SqlClient uses and hands the SQL to SQLite. It is not a database engine.
// Usage: SqlServerStandIn <port> [schema.sql ...]   (each schema file: T-SQL batches separated by GO lines)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SqlServerStandIn;

int port = int.Parse(args[0]);
string dbPath = Path.Combine(Path.GetTempPath(), "sqlserver-standin-" + port + ".db");
foreach (string suffix in new[] { "", "-wal", "-shm" })
{
    File.Delete(dbPath + suffix);
}
var procedures = new ConcurrentDictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
using (var loader = new Session(dbPath, procedures))
{
    loader.Execute("PRAGMA journal_mode=WAL");
    foreach (string schema in args.Skip(1))
    {
        foreach (string batch in Regex.Split(File.ReadAllText(schema), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            loader.RunBatch(batch, Session.NewVariables(), new TokenWriter());
        }
    }
}

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new TdsConnection(client, new Session(dbPath, procedures)).Run()) { IsBackground = true }.Start();
}
