// Stand-in for SQL Server (not the real product): listens on 127.0.0.1:PORT, speaks enough TDS
// for System.Data.SqlClient and hands the SQL to SQLite. Usage: SqlServerStandIn PORT [SQL-FILE]
using SqlServerStandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: SqlServerStandIn PORT [SQL-FILE]");
    return 2;
}

using var server = new StandInServer(int.Parse(args[0]));
if (args.Length > 1)
{
    server.RunScript(File.ReadAllText(args[1]));
}
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
Thread.Sleep(Timeout.Infinite);
return 0;
