using System;
using System.IO;
using System.Linq;

namespace Maw.Tests.Installer
{
    /// <summary>
    /// A PostgreSQL cluster of the test's own, reached only through a Unix socket in its folder, with the Gateway's
    /// schema (001_Gateway/database/schema.sql). Needs root, as the cluster runs as the postgres user.
    /// </summary>
    public sealed class GatewayDatabase : IDisposable
    {
        readonly string bin = Directory.GetDirectories("/usr/lib/postgresql").OrderBy(d => d).Last() + "/bin";
        readonly string folder;

        public GatewayDatabase(string parent)
        {
            folder = Path.Combine(parent, "postgres");
            Directory.CreateDirectory(Socket);
            Postgres("chown", $"-R postgres \"{folder}\"");
            Postgres("runuser", $"-u postgres -- {bin}/initdb -D \"{folder}/data\" -A trust -U postgres");
            Postgres("runuser", $"-u postgres -- {bin}/pg_ctl -D \"{folder}/data\" -w -l \"{folder}/log\" -o \"-k {Socket} -c listen_addresses=''\" start");
            Query("CREATE DATABASE maw", "postgres");
            Query(File.ReadAllText(TestSupport.PathOf("001_Gateway", "database", "schema.sql")));
        }

        public string Socket => Path.Combine(folder, "socket");

        /// <summary>Runs SQL in the database; returns the rows, one a line, columns separated by |.</summary>
        public string Query(string sql, string database = "maw")
        {
            string file = Path.Combine(folder, "query.sql");
            File.WriteAllText(file, sql);
            return Postgres($"{bin}/psql", $"-h \"{Socket}\" -U postgres -d {database} -v ON_ERROR_STOP=1 -qtA -f \"{file}\"").Trim();
        }

        static string Postgres(string program, string arguments)
        {
            var (exitCode, output) = TestSupport.Run(program, arguments);
            if (exitCode != 0)
                throw new InvalidOperationException(program + " " + arguments + ": " + output);
            return output;
        }

        public void Dispose() => TestSupport.Run("runuser", $"-u postgres -- {bin}/pg_ctl -D \"{folder}/data\" -m immediate stop");
    }
}
