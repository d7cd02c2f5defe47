// Stand-in for ASP.NET Identity 2's Owin part (Microsoft.AspNet.Identity.Owin, not served): tokens for password
// reset and e-mail confirmation, protected with an OWIN data protector and bound to the user's security stamp.
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.AspNet.Identity.Owin
{
    public class DataProtectorTokenProvider<TUser> : IUserTokenProvider<TUser, string> where TUser : class, IUser
    {
        public DataProtectorTokenProvider(IDataProtector protector)
        {
            Protector = protector ?? throw new ArgumentNullException(nameof(protector));
            TokenLifespan = TimeSpan.FromDays(1);
        }

        public IDataProtector Protector { get; private set; }

        public TimeSpan TokenLifespan { get; set; }

        /// <summary>
        /// A null user throws NullReferenceException at user.Id here, where the library throws
        /// ArgumentNullException.
        /// </summary>
        public async Task<string> GenerateAsync(string purpose, UserManager<TUser> manager, TUser user)
        {
            var memory = new MemoryStream();
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(DateTimeOffset.UtcNow.UtcTicks);
                writer.Write(user.Id);
                writer.Write(purpose ?? "");
                writer.Write(await manager.GetSecurityStampAsync(user.Id) ?? "");
            }
            return Convert.ToBase64String(Protector.Protect(memory.ToArray()));
        }

        public async Task<bool> ValidateAsync(string purpose, string token, UserManager<TUser> manager, TUser user)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(Protector.Unprotect(Convert.FromBase64String(token)))))
                {
                    var created = new DateTimeOffset(reader.ReadInt64(), TimeSpan.Zero);
                    return created + TokenLifespan >= DateTimeOffset.UtcNow
                        && reader.ReadString() == user.Id
                        && reader.ReadString() == (purpose ?? "")
                        && reader.ReadString() == (await manager.GetSecurityStampAsync(user.Id) ?? "");
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
