using System;
using System.Threading.Tasks;
using System.Web.Http;
using Autofac;
using Autofac.Integration.Mvc;
using Autofac.Integration.SignalR;
using Autofac.Integration.WebApi;
using AutoMapper;
using Gateway.Authentication;
using Gateway.Hubs;
using Gateway.Hubs.Realtime;
using Gateway.MappingProfiles;
using Gateway.Util.Autofac;
using log4net;
using Maw.Infrastructure;
using Maw.Infrastructure.Interfaces;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using Maw.Infrastructure.Interfaces.Repositories;
using Maw.Infrastructure.Repositories;
using Maw.Services;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Security;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Microsoft.Owin.Security.OAuth;
using Owin;

[assembly: OwinStartup(typeof(Gateway.Startup))]

namespace Gateway
{
    /// <summary>
    /// The OWIN start: the container, the two token endpoints (/token for the web client, /desktopToken for the
    /// desktop agent, where only administrators may log in), bearer authentication (the Authorization header, or the
    /// access_token query value that the desktop's SignalR link sends) and classic SignalR at /signalr.
    /// </summary>
    public class Startup
    {
        public static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromDays(1);

        public void Configuration(IAppBuilder app)
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new LoggingModule());
            builder.Register(c => LogManager.GetLogger(typeof(Startup))).As<ILog>();
            IdentityComponents.RegisterAuthComponents(builder, app);
            builder.RegisterApiControllers(typeof(Startup).Assembly);
            builder.RegisterControllers(typeof(Startup).Assembly);
            builder.RegisterHubs(typeof(Startup).Assembly);
            RegisterServices(builder);
            builder.Register(c => new ApplicationOAuthProvider(LogManager.GetLogger(typeof(ApplicationOAuthProvider)), false))
                .As<IAuthAuthorizationServerProviderCommonEdition>().SingleInstance();
            builder.Register(c => new ApplicationOAuthProvider(LogManager.GetLogger(typeof(ApplicationOAuthProvider)), true))
                .As<IAuthAuthorizationServerProviderDesktopEdition>().SingleInstance();
            IContainer container = builder.Build();

            GlobalConfiguration.Configuration.DependencyResolver = new AutofacWebApiDependencyResolver(container);
            System.Web.Mvc.DependencyResolver.SetResolver(new Autofac.Integration.Mvc.AutofacDependencyResolver(container));
            GlobalHost.DependencyResolver = new Autofac.Integration.SignalR.AutofacDependencyResolver(container);

            app.UseOAuthAuthorizationServer(TokenEndpoint("/token", (ApplicationOAuthProvider)container.Resolve<IAuthAuthorizationServerProviderCommonEdition>()));
            app.UseOAuthAuthorizationServer(TokenEndpoint("/desktopToken", (ApplicationOAuthProvider)container.Resolve<IAuthAuthorizationServerProviderDesktopEdition>()));
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                Provider = new OAuthBearerAuthenticationProvider
                {
                    OnRequestToken = context =>
                    {
                        if (string.IsNullOrEmpty(context.Token)) context.Token = context.Request.Query.Get("access_token");
                        return Task.FromResult(0);
                    }
                }
            });
            app.MapSignalR();
        }

        private static OAuthAuthorizationServerOptions TokenEndpoint(string path, IOAuthAuthorizationServerProvider provider) => new OAuthAuthorizationServerOptions
        {
            TokenEndpointPath = new PathString(path),
            Provider = provider,
            AllowInsecureHttp = true,
            AccessTokenExpireTimeSpan = AccessTokenLifetime,
        };

        /// <summary>The Maw services and repositories. Those that the filters and hubs take from the root resolver are not per request.</summary>
        private static void RegisterServices(ContainerBuilder builder)
        {
            builder.Register(c => new MapperConfiguration(cfg => cfg.AddProfile<EntityToViewModelMappingProfile>()).CreateMapper()).As<IMapper>().SingleInstance();
            builder.RegisterType<CurrentUserDataService>().As<ICurrentUserDataService>().InstancePerRequest();
            builder.RegisterType<AccountService>().As<IAccountService>().InstancePerRequest();
            builder.RegisterType<UserDapperService>().As<IUserDapperService>();
            builder.RegisterType<UserRepository>().As<IUserRepository>();

            // The desktop agent's link: the hub's repositories and monitor cache, the realtime sender, machines, monitors, clients.
            builder.RegisterType<MachineRepository>().As<IMachineRepository>();
            builder.RegisterType<MonitorRepository>().As<IMonitorRepository>();
            builder.RegisterType<UnitOfWork>().As<IUnitOfWork>();
            builder.RegisterType<MonitorCache>().As<IMonitorCache>().SingleInstance();
            builder.RegisterType<RealTimeSender>().As<IRealTimeSender>().SingleInstance();
            builder.RegisterType<MachineService>().As<IMachineService>().InstancePerRequest();
            builder.Register(c => GlobalHost.ConnectionManager.GetHubContext<GatewayHub>()).As<IHubContext>();
            builder.RegisterType<MonitorService>().As<IMonitorService>().InstancePerRequest();
            builder.RegisterType<ClientService>().As<IClientService>().InstancePerRequest();
            builder.RegisterType<ApplicationService>().As<IApplicationService>().InstancePerRequest();
            builder.RegisterType<RemoteControlService>().As<IRemoteControlService>().InstancePerRequest();

            // files, playlists, schedules, playback, monitor tags, PDF assigner
            builder.RegisterType<FileRepository>().As<IFileRepository>();
            builder.RegisterType<PlaylistService>().As<IPlaylistService>().InstancePerRequest();
            builder.RegisterType<ScheduleService>().As<IScheduleService>().InstancePerRequest();
            builder.RegisterType<PlayerService>().As<IPlayerService>().InstancePerRequest();
            builder.RegisterType<MonitorTagService>().As<IMonitorTagService>().InstancePerRequest();
            builder.RegisterType<PdfAssignerService>().As<IPdfAssignerService>().InstancePerRequest();

            // backups, launchers, companies, licences, walls, ADB
            builder.RegisterType<BackupService>().As<IBackupService>().InstancePerRequest();
            builder.RegisterType<LauncherService>().As<ILauncherService>().InstancePerRequest();
            builder.RegisterType<CompanyService>().As<ICompanyService>().InstancePerRequest();
            builder.RegisterType<LicenseService>().As<ILicenseService>().InstancePerRequest();
            builder.RegisterType<Maw.Services.Walls.OSBaseLicenseService>().As<Maw.Services.Interfaces.Walls.IOSBaseLicenseService>().InstancePerRequest();
            builder.RegisterType<Maw.Services.Walls.WallManagementService>().As<Maw.Services.Interfaces.Walls.IWallManagementService>().InstancePerRequest();
            builder.RegisterType<Maw.Services.Walls.WallDriversService>().As<Maw.Services.Interfaces.Walls.IWallDriversService>().InstancePerRequest();
            builder.RegisterType<Maw.Services.Walls.SpaceWallManagementService>().As<Maw.Services.Interfaces.Walls.ISpaceWallManagementService>().InstancePerRequest();
            builder.RegisterType<Maw.Services.Walls.PresetService>().As<Maw.Services.Interfaces.Walls.IPresetService>().InstancePerRequest();
            builder.RegisterType<AdbService>().As<IAdbService>().InstancePerRequest();
        }
    }
}
