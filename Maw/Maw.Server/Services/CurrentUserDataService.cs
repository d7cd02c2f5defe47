/*
 * Resolves the calling user lazily. The UserId claim comes from the request's principal, or from
 * the thread's principal when there is no HTTP context. The company is fetched from the
 * AspNetUsers row only on first access, and both values are then cached for the instance's
 * lifetime. UserId throws UnauthorizedAccessException without the claim, while CompanyId is null
 * when there is no user, the user is unknown or the user has no company.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Web;
using Dapper;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    /// <summary>The caller of the current request, from the "UserId" claim of its token; the company is read from the user.</summary>
    public class CurrentUserDataService : ICurrentUserDataService
    {
        private readonly Lazy<int?> _companyId;

        public CurrentUserDataService()
        {
            UserId = new Lazy<string>(() => UserIdOrNull() ?? throw new UnauthorizedAccessException("The request has no user."));
            _companyId = new Lazy<int?>(() =>
            {
                string userId = UserIdOrNull();
                if (userId == null) return null;
                using (var db = new ApplicationDbContext())
                    return db.Database.Connection.QueryFirstOrDefault<int?>("SELECT \"CompanyId\" FROM \"AspNetUsers\" WHERE \"Id\" = @userId", new { userId });
            });
        }

        public Lazy<string> UserId { get; private set; }

        public int? CompanyId => _companyId.Value;

        private static string UserIdOrNull()
        {
            var principal = (HttpContext.Current?.User ?? Thread.CurrentPrincipal) as ClaimsPrincipal;
            return principal?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        }
    }
}
