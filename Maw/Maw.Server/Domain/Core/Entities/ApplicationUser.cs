using System;
using Maw.Domain.Core.Enumerations;
using Microsoft.AspNet.Identity.EntityFramework;

namespace Maw.Domain.Core.Entities
{
    /// <summary>The Gateway's user: an Identity user with the columns the Gateway and the installer set.</summary>
    public class ApplicationUser : IdentityUser
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public int? CompanyId { get; set; }

        public DateTime DateRegistered { get; set; }

        public bool IsMainDashboardAllowed { get; set; }

        /// <summary>When the account last changed in a way that ends the logins made before.</summary>
        public DateTime LastReloginAffectingUpdate { get; set; }

        public bool IsActive { get; set; }

        public AccountStatus AccountStatus { get; set; }
    }
}
