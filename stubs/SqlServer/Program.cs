// Stand-in for SQL Server. Listens on 127.0.0.1 at the port given on the command line and speaks as
// much TDS 7.4 as Mono's System.Data.SqlClient uses: PRELOGIN (answered without encryption),
// LOGIN7, SQL batches and RPC sp_executesql with parameters. The SQL goes to SQLite through
// Mono.Data.Sqlite, one file per database (<name>.sqlite in the working directory), with just
// enough T-SQL translation for MTL_MES: [quoted] names, identity columns, bit columns returned as
// bit, 'true'/'false' into bit, sysobjects and "use [db]". SQL errors go back as TDS errors.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1," + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
