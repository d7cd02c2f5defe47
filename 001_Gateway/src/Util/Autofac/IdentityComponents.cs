/*
 * Registers ASP.NET Identity services with Autofac, all scoped per request: the EF context, the
 * user store, the OWIN authentication manager, the role manager and the user manager. The role and
 * user managers come from factory methods that each build their own new ApplicationDbContext. The
 * user manager is configured with user and password rules, an email service and, when available, a
 * token provider.
 */
using Autofac;
using Maw.Domain.Core.Entities;
using Maw.Services;
using Maw.Web.Data;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataProtection;
using Owin;
using System.Collections.Generic;

namespace Gateway.Util.Autofac
{
    public class IdentityComponents
    {
        public static void RegisterAuthComponents(ContainerBuilder builder, IAppBuilder app)
        {
            // auth components
            builder.RegisterType<ApplicationDbContext>().As<System.Data.Entity.DbContext>().InstancePerRequest();
            builder.RegisterType<UserStore<ApplicationUser>>().As<IUserStore<ApplicationUser>>().InstancePerRequest();
            // The authentication manager is read from the current IOwinContext, so it resolves
            // only inside a request that has one.
            builder.Register(c => c.Resolve<IOwinContext>().Authentication).As<IAuthenticationManager>().InstancePerRequest();
            builder.Register(BuildRoleManager).As<RoleManager<IdentityRole>>().InstancePerRequest();
            // The data protection provider is read once at registration time and captured by the
            // user-manager factory.
            IDataProtectionProvider dataProtectionProvider = app.GetDataProtectionProvider();
            builder.Register((c, p) => BuildUserManager(c, p, dataProtectionProvider)).As<UserManager<ApplicationUser>>().InstancePerRequest();

        }
        private static RoleManager<IdentityRole> BuildRoleManager(IComponentContext context)
        {
            return new RoleManager<IdentityRole>(
                new RoleStore<IdentityRole>(new ApplicationDbContext()));
        }

        private static UserManager<ApplicationUser> BuildUserManager(IComponentContext context, IEnumerable<global::Autofac.Core.Parameter> parameters, IDataProtectionProvider dataProtectionProvider)
        {
            var userStore = new UserStore<ApplicationUser>(new ApplicationDbContext());
            var userManager = new UserManager<ApplicationUser>(userStore);
            // Usernames may contain non-alphanumeric characters, such as an email address, and
            // each email may belong to only one user. The password rules that follow need at least
            // six characters including a digit and a symbol, so "abc12!" passes and "abcdefg1"
            // fails.
            userManager.UserValidator = new UserValidator<ApplicationUser>(userManager)
            {
                AllowOnlyAlphanumericUserNames = false,
                RequireUniqueEmail = true
            };
            // Configure validation logic for passwords
            userManager.PasswordValidator = new PasswordValidator
            {
                RequiredLength = 6,
                RequireNonLetterOrDigit = true,
                RequireDigit = true,
                RequireLowercase = false,
                RequireUppercase = false
            };
            userManager.EmailService = new EmailService();

            // Without a provider no UserTokenProvider is set, so flows such as password reset have
            // no source of tokens.
            if (dataProtectionProvider != null)
                userManager.UserTokenProvider = new DataProtectorTokenProvider<ApplicationUser>(dataProtectionProvider.Create("ASP.NET Identity"));

            return userManager;
        }
    }
}
