using System;
using Dapper;
using Maw.Services.Interfaces;
using Maw.Web.Data;

namespace Maw.Services
{
    public class UserDapperService : IUserDapperService
    {
        /// <summary>
        /// True when the user is gone, deleted or disabled, or when the account changed (roles, status, e-mail...)
        /// after the login. The login time comes from the token to the second, so the change time is cut to the second.
        /// </summary>
        public bool CheckIfUserMustRelogin(string userId, DateTime loggedOn)
        {
            using (var db = new ApplicationDbContext())
            {
                return db.Database.Connection.QueryFirstOrDefault<bool?>(
                    "SELECT NOT \"IsActive\" OR \"AccountStatus\" = @disabled OR date_trunc('second', \"LastReloginAffectingUpdate\") > @loggedOn FROM \"AspNetUsers\" WHERE \"Id\" = @userId",
                    new { userId, loggedOn, disabled = (int)Domain.Core.Enumerations.AccountStatus.Disabled }) ?? true;
            }
        }
    }
}
