using System.Configuration;
using System.Data.Entity;
using Maw.Domain.Core.Entities;
using Microsoft.AspNet.Identity.EntityFramework;
using Npgsql;

namespace Maw.Web.Data
{
    /// <summary>
    /// The Identity context. It runs over an Npgsql connection to PostgreSQL: no EF6 provider for it is served, so the
    /// stores and repositories run their SQL with Dapper on <see cref="Database"/>.Connection. The parameterless form
    /// reads the connection string "DefaultConnection", the first one in Web.config.
    /// </summary>
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        public const string ConnectionStringName = "DefaultConnection";

        static ApplicationDbContext()
        {
            System.Data.Entity.Database.SetInitializer<ApplicationDbContext>(null);
        }

        public ApplicationDbContext() : this(ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString) { }

        public ApplicationDbContext(string connectionString) : base(new NpgsqlConnection(connectionString), true) { }
    }
}
