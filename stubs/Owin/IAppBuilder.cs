// Stand-in for the OWIN "Owin" assembly, which no registry serves: the application-builder interface that
// Microsoft.Owin's AppBuilder implements and that middleware registration uses.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }
}
