// Stand-in for SQL Server, which can't be had here: listens on 127.0.0.1 at the port given and
// speaks as much TDS as Mono's System.Data.SqlClient uses, handing the login and every statement to
// PostgreSQL, which does the real work. See README.md.
//   dotnet SqlServer.dll PORT [POSTGRES_CONNECTION_STRING]
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

int port = int.Parse(args[0]);
string postgres = args.Length > 1 ? args[1] : "Host=127.0.0.1";

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, postgres).Run());
}
