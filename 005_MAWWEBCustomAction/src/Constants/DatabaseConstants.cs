/*
 * Holds the database name, the SQL login parts, the server-name query and the service-name
 * patterns used to build connection strings and locate the SQL Server service.
 */
namespace MAWWEB.CustomAction.Constants
{
    public static class DatabaseConstants
    {
        public static readonly string UpdateConnectionStringVariable = "UpdateConnectionString";
        public static readonly string CreateDatabaseVariable = "CreateDatabase";
        public static readonly string DatabaseName = "MAWWEB";
        public static readonly string UserId = "RenmemexUser";
        public static readonly string Password = "<db-password>";
        public static readonly string IntegratedSecurityPart = "Integrated Security=True";
        /// <summary>
        /// Expands to "User Id=RenmemexUser;Password=" plus Password, an alternative to
        /// IntegratedSecurityPart.
        /// </summary>
        public static readonly string SqlUserPart = "User Id=" + UserId + ";Password=" + Password;
        /// <summary>
        /// Returns "machine\instance" for a named instance and just the machine name for the
        /// default one.
        /// </summary>
        public static readonly string SelectServerNameQuery = "SELECT @@ServerName";
        /// <summary>
        /// An instance named SQLEXPRESS gives MSSQL$SQLEXPRESS; the default instance uses
        /// DefaultSqlServiceName instead.
        /// </summary>
        public static readonly string NamedSqlServiceName = "MSSQL${0}";
        public static readonly string DefaultSqlServiceName = "MSSQLSERVER";
        public static readonly string ConnectionStringSeparator = ";";
    }
}
