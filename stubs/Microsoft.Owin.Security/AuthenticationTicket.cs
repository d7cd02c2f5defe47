// Stand-in for Katana's Microsoft.Owin.Security (not served): authentication tickets, authentication options and
// the protected, URL-safe text form of a ticket that bearer tokens use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; private set; }

        public AuthenticationProperties Properties { get; private set; }
    }

    public enum AuthenticationMode
    {
        Active,
        Passive
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
        }

        public string AuthenticationType { get; set; }

        public AuthenticationMode AuthenticationMode { get; set; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);

        TData Unprotect(string protectedText);
    }

    /// <summary>Writes a ticket (identity, claims, properties) as bytes, protects them and encodes them base64url.</summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private const int FormatVersion = 1;
        private readonly IDataProtector _protector;

        public TicketDataFormat(IDataProtector protector)
        {
            _protector = protector;
        }

        /// <summary>
        /// Unlike Katana's ticket serializer, which GZip-compresses its bytes in its own layout,
        /// this writes the fields uncompressed, so tokens from one cannot be read by the other.
        /// Each claim keeps only its type, value, value type and issuer, so a restored claim's
        /// original issuer is its issuer.
        /// </summary>
        public string Protect(AuthenticationTicket data)
        {
            using (var memory = new MemoryStream())
            {
                using (var writer = new BinaryWriter(memory))
                {
                    var identity = data.Identity;
                    writer.Write(FormatVersion);
                    writer.Write(identity.AuthenticationType ?? "");
                    writer.Write(identity.NameClaimType);
                    writer.Write(identity.RoleClaimType);
                    var claims = new List<Claim>(identity.Claims);
                    writer.Write(claims.Count);
                    foreach (var claim in claims)
                    {
                        writer.Write(claim.Type);
                        writer.Write(claim.Value);
                        writer.Write(claim.ValueType);
                        writer.Write(claim.Issuer);
                    }
                    writer.Write(data.Properties.Dictionary.Count);
                    foreach (var pair in data.Properties.Dictionary)
                    {
                        writer.Write(pair.Key);
                        writer.Write(pair.Value ?? "");
                    }
                }
                return Convert.ToBase64String(_protector.Protect(memory.ToArray())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                string base64 = protectedText.Replace('-', '+').Replace('_', '/');
                base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
                byte[] bytes = _protector.Unprotect(Convert.FromBase64String(base64));
                using (var reader = new BinaryReader(new MemoryStream(bytes)))
                {
                    if (reader.ReadInt32() != FormatVersion) return null;
                    string authenticationType = reader.ReadString();
                    string nameType = reader.ReadString();
                    string roleType = reader.ReadString();
                    var claims = new List<Claim>();
                    for (int i = reader.ReadInt32(); i > 0; i--)
                    {
                        string type = reader.ReadString(), value = reader.ReadString(), valueType = reader.ReadString(), issuer = reader.ReadString();
                        claims.Add(new Claim(type, value, valueType, issuer));
                    }
                    var properties = new Dictionary<string, string>();
                    for (int i = reader.ReadInt32(); i > 0; i--)
                        properties[reader.ReadString()] = reader.ReadString();
                    return new AuthenticationTicket(new ClaimsIdentity(claims, authenticationType, nameType, roleType), new AuthenticationProperties(properties));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
