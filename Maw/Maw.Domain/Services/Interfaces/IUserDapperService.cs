using System;

namespace Maw.Services.Interfaces
{
    public interface IUserDapperService
    {
        /// <summary>True when the user's account changed after loggedOn, so the login is stale.</summary>
        bool CheckIfUserMustRelogin(string userId, DateTime loggedOn);
    }
}
