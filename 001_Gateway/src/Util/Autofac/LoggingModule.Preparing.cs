using Autofac.Core;
using log4net;
using System.Linq;

namespace Gateway.Util.Autofac
{
    public partial class LoggingModule
    {
        /// <summary>
        /// Supplies a logger named after the component's type to every ILog constructor parameter.
        /// </summary>
        private static void OnComponentPreparing(object sender, PreparingEventArgs e)
        {
            e.Parameters = e.Parameters.Union(new[]
            {
                new global::Autofac.Core.ResolvedParameter(
                    (p, i) => p.ParameterType == typeof(ILog),
                    (p, i) => LogManager.GetLogger(p.Member.DeclaringType))
            });
        }
    }
}
