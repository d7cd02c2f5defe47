/*
 * Holds one screen's index, client IP and display name.
 */
using System;

namespace AldeLix.Walls.Models
{
    public class IdentityScreenModel
    {
        public int Index { get; set; }
        public string ClientIp { get; set; }
        public string DisplayName { get; set; }
    }
}
