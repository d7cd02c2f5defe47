using System;

namespace Maw.Services.Interfaces
{
    /// <summary>The user of the current request, from its claims.</summary>
    public interface ICurrentUserDataService
    {
        /// <summary>Value throws when the user has no id.</summary>
        Lazy<string> UserId { get; }

        /// <summary>Null when the user has no company.</summary>
        int? CompanyId { get; }
    }
}
