using System;
using System.Collections.Generic;
using Maw.Domain.Core.Enumerations;

namespace Maw.Domain.Core.ViewModels.AccountViewModels.UserModels
{
    /// <summary>A user as the account actions return it.</summary>
    public class UserDisplayModel
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? CompanyId { get; set; }
        public DateTime DateRegistered { get; set; }
        public bool IsMainDashboardAllowed { get; set; }
        public bool IsActive { get; set; }
        public AccountStatus AccountStatus { get; set; }
        public IList<string> Roles { get; set; }
    }

    /// <summary>A user's name and e-mail address, as the e-mail filter returns them.</summary>
    public class UserPersonalDataViewModel
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
