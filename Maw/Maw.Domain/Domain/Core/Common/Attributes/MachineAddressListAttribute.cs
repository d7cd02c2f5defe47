using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;

namespace Maw.Domain.Core.Common.Attributes
{
    /// <summary>
    /// Valid when the value is a non-empty list of machine physical addresses, each 12 hex digits.
    /// </summary>
    public class MachineAddressListAttribute : ValidationAttribute
    {
        private static readonly Regex MachineAddress = new Regex("^[a-fA-F0-9]{12}$");

        public MachineAddressListAttribute()
            : base("The field {0} must be a non-empty list of 12-hex-digit machine addresses.")
        {
        }

        public override bool IsValid(object value)
        {
            return value is IEnumerable<string> addresses
                && addresses.Any()
                && addresses.All(address => address != null && MachineAddress.IsMatch(address));
        }
    }
}
