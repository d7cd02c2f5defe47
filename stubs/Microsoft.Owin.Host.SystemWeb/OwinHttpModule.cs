// Stand-in for Katana's Microsoft.Owin.Host.SystemWeb (not served). Registered in Web.config, the module finds the
// application's [assembly: OwinStartup] class (or appSettings "owin:AppStartup"), builds its OWIN pipeline with
// Microsoft.Owin's AppBuilder once, and runs it at the start of every request. A request that no middleware answers
// falls through to the rest of System.Web (Web API, MVC) with the user the middleware set.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using Microsoft.Owin.Builder;
using Microsoft.Owin.Security.DataProtection;
using AppFunc = System.Func<System.Collections.Generic.IDictionary<string, object>, System.Threading.Tasks.Task>;

namespace Microsoft.Owin.Host.SystemWeb
{
    public sealed class OwinHttpModule : IHttpModule
    {
        internal const string EnvironmentKey = "owin.Environment";
        private const string FallThroughKey = "host.FallThrough";
        private static readonly object BuildLock = new object();
        private static AppFunc _app;

        public void Init(HttpApplication context)
        {
            lock (BuildLock)
            {
                if (_app == null) _app = BuildApp();
            }
            // The whole pipeline runs at BeginRequest, before System.Web authentication. Katana
            // runs it by default at PreHandlerExecute unless stage markers move it.
            context.AddOnBeginRequestAsync(BeginRequest, EndRequest);
            context.PostAuthenticateRequest += (sender, e) =>
            {
                var httpContext = ((HttpApplication)sender).Context;
                if (httpContext.Items[EnvironmentKey] is IDictionary<string, object> env && env.TryGetValue("server.User", out object user) && user is IPrincipal principal)
                    httpContext.User = principal;
            };
        }

        public void Dispose() { }

        private static AppFunc BuildApp()
        {
            Type startupType = FindStartup(out string methodName);
            var builder = new AppBuilder();
            string appName = HostingEnvironment.ApplicationID ?? AppDomain.CurrentDomain.FriendlyName;
            builder.Properties["host.AppName"] = appName;
            builder.Properties["builder.DefaultApp"] = (AppFunc)(env =>
            {
                env[FallThroughKey] = true;
                return Task.FromResult(0);
            });
            // Data protection uses DPAPI here. Katana's System.Web host supplies a provider built
            // on System.Web's MachineKey, so tokens here do not follow the machineKey setting.
            builder.SetDataProtectionProvider(new DpapiDataProtectionProvider(appName));
            if (startupType != null)
            {
                object startup = startupType.GetMethod(methodName).IsStatic ? null : Activator.CreateInstance(startupType);
                startupType.GetMethod(methodName).Invoke(startup, new object[] { builder });
            }
            return (AppFunc)builder.Build(typeof(AppFunc));
        }

        private static Type FindStartup(out string methodName)
        {
            methodName = "Configuration";
            string configured = ConfigurationManager.AppSettings["owin:AppStartup"];
            // Only a type name is read from owin:AppStartup, and Configuration is always the
            // method. Katana also accepts a startup's friendly name in this setting.
            if (!string.IsNullOrEmpty(configured)) return Type.GetType(configured, true);
            var assemblies = BuildManager.GetReferencedAssemblies().Cast<Assembly>();
            foreach (var assembly in assemblies)
            {
                var attribute = assembly.GetCustomAttributes(typeof(OwinStartupAttribute), false).Cast<OwinStartupAttribute>().FirstOrDefault();
                if (attribute != null)
                {
                    if (!string.IsNullOrEmpty(attribute.MethodName)) methodName = attribute.MethodName;
                    return attribute.StartupType;
                }
            }
            // With no attribute found, the pipeline holds only the fall-through app. Katana also
            // looks for a class named Startup by convention and fails the application when it
            // finds no startup.
            return null;
        }

        /// <summary>System.Web goes on when the callback runs: at once, on this thread, for a pipeline that ended at once;
        /// else on a pool thread, with HttpContext.Current set again (this System.Web does not restore it).</summary>
        private IAsyncResult BeginRequest(object sender, EventArgs e, AsyncCallback callback, object state)
        {
            var application = (HttpApplication)sender;
            HttpContext context = application.Context;
            Task task = RunAsync(application);
            if (task.IsCompleted)
            {
                var done = new RequestResult(task, state, true);
                callback?.Invoke(done);
                return done;
            }
            var result = new RequestResult(task, state, false);
            task.ContinueWith(t =>
            {
                HttpContext.Current = context;
                callback?.Invoke(result);
            }, TaskScheduler.Default);
            return result;
        }

        private void EndRequest(IAsyncResult result)
        {
            ((RequestResult)result).Task.GetAwaiter().GetResult();
        }

        private sealed class RequestResult : IAsyncResult
        {
            public RequestResult(Task task, object state, bool completedSynchronously)
            {
                Task = task;
                AsyncState = state;
                CompletedSynchronously = completedSynchronously;
            }

            public Task Task { get; }

            public object AsyncState { get; }

            public bool CompletedSynchronously { get; }

            public bool IsCompleted => Task.IsCompleted;

            public WaitHandle AsyncWaitHandle => ((IAsyncResult)Task).AsyncWaitHandle;
        }

        private static async Task RunAsync(HttpApplication application)
        {
            HttpContext context = application.Context;
            var response = new ResponseBody(context);
            var env = BuildEnvironment(context, response);
            context.Items[EnvironmentKey] = env;
            await _app(env);
            if (env.ContainsKey(FallThroughKey))
            {
                if (env.TryGetValue("server.User", out object user) && user is IPrincipal principal)
                {
                    context.User = principal;
                    Thread.CurrentPrincipal = principal;
                }
                return;
            }
            response.Start();
            application.CompleteRequest();
        }

        private static IDictionary<string, object> BuildEnvironment(HttpContext context, ResponseBody response)
        {
            HttpRequest request = context.Request;
            string pathBase = request.ApplicationPath == "/" ? "" : request.ApplicationPath;
            string path = request.Path;
            if (pathBase.Length > 0 && path.StartsWith(pathBase, StringComparison.OrdinalIgnoreCase)) path = path.Substring(pathBase.Length);

            var requestHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in request.Headers.AllKeys)
                requestHeaders[name] = request.Headers.GetValues(name);

            // owin.CallCancelled is a token that never fires here, where Katana's token is
            // cancelled when the client disconnects.
            var env = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["owin.Version"] = "1.0",
                ["owin.CallCancelled"] = CancellationToken.None,
                ["owin.RequestMethod"] = request.HttpMethod,
                ["owin.RequestScheme"] = request.IsSecureConnection ? "https" : "http",
                ["owin.RequestPathBase"] = pathBase,
                ["owin.RequestPath"] = path,
                ["owin.RequestQueryString"] = request.Url.Query.TrimStart('?'),
                ["owin.RequestProtocol"] = request.ServerVariables["SERVER_PROTOCOL"] ?? "HTTP/1.1",
                ["owin.RequestHeaders"] = requestHeaders,
                ["owin.RequestBody"] = request.InputStream,
                ["owin.ResponseHeaders"] = response.Headers,
                ["owin.ResponseBody"] = response,
                ["owin.ResponseStatusCode"] = 200,
                ["server.RemoteIpAddress"] = request.UserHostAddress,
                ["server.LocalPort"] = request.Url.Port.ToString(),
                ["server.IsLocal"] = request.IsLocal,
                ["server.User"] = context.User,
                ["server.OnSendingHeaders"] = (Action<Action<object>, object>)response.OnSendingHeaders,
                ["host.AppName"] = HostingEnvironment.ApplicationID,
                ["System.Web.HttpContextBase"] = new HttpContextWrapper(context),
            };
            response.Environment = env;
            return env;
        }

        /// <summary>The OWIN response body: the status and headers go to System.Web before the first byte.</summary>
        private sealed class ResponseBody : Stream
        {
            private readonly HttpContext _context;
            private readonly List<Tuple<Action<object>, object>> _onSendingHeaders = new List<Tuple<Action<object>, object>>();
            private bool _started;

            public ResponseBody(HttpContext context)
            {
                _context = context;
            }

            public IDictionary<string, object> Environment { get; set; }

            public IDictionary<string, string[]> Headers { get; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

            public void OnSendingHeaders(Action<object> callback, object state) => _onSendingHeaders.Add(Tuple.Create(callback, state));

            public void Start()
            {
                if (_started) return;
                _started = true;
                for (int i = _onSendingHeaders.Count - 1; i >= 0; i--)
                    _onSendingHeaders[i].Item1(_onSendingHeaders[i].Item2);
                HttpResponse response = _context.Response;
                response.StatusCode = Environment.TryGetValue("owin.ResponseStatusCode", out object status) && status is int code ? code : 200;
                if (Environment.TryGetValue("owin.ResponseReasonPhrase", out object reason) && reason is string phrase) response.StatusDescription = phrase;
                foreach (var header in Headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) response.ContentType = header.Value.FirstOrDefault();
                    else if (!string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        foreach (string value in header.Value) response.AppendHeader(header.Key, value);
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                Start();
                _context.Response.OutputStream.Write(buffer, offset, count);
            }

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                Write(buffer, offset, count);
                return Task.FromResult(0);
            }

            public override void Flush()
            {
                Start();
                _context.Response.Flush();
            }

            public override Task FlushAsync(CancellationToken cancellationToken)
            {
                Flush();
                return Task.FromResult(0);
            }

            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}

namespace System.Web
{
    using Microsoft.Owin;
    using Microsoft.Owin.Host.SystemWeb;

    public static class HttpContextExtensions
    {
        /// <summary>
        /// Without an OWIN environment in the request items these return null, whereas Katana's
        /// GetOwinContext throws InvalidOperationException.
        /// </summary>
        public static IOwinContext GetOwinContext(this HttpContext context) =>
            context.Items[OwinHttpModule.EnvironmentKey] is IDictionary<string, object> env ? new OwinContext(env) : null;

        public static IOwinContext GetOwinContext(this HttpContextBase context) =>
            context.Items[OwinHttpModule.EnvironmentKey] is IDictionary<string, object> env ? new OwinContext(env) : null;
    }
}
