/*
 * Swagger document filter that adds a /token entry to the generated docs. The entry describes a
 * POST under the Auth tag that takes form-encoded grant_type, username and password fields. It
 * only documents the entry and handles no requests.
 */
using Swashbuckle.Swagger;
using System.Collections.Generic;
using System.Web.Http.Description;

namespace Gateway.Filters
{
    /// <summary>
    /// Swagger auth token
    /// </summary>
    public class AuthTokenOperation : IDocumentFilter
    {
        /// <summary>
        /// Sets the specified swagger document.
        /// </summary>
        /// <param name="swaggerDoc">The swagger document.</param>
        /// <param name="schemaRegistry">The schema registry.</param>
        /// <param name="apiExplorer">The API explorer.</param>
        public void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
        {
            // The paths dictionary is keyed by route, so Add throws if a /token entry is already
            // present. The filter must therefore run at most once per document.
            swaggerDoc.paths.Add("/token", new PathItem
            {
                post = new Operation
                {
                    tags = new List<string> { "Auth" },
                    consumes = new List<string>
                    {
                        "application/x-www-form-urlencoded"
                    },
                    parameters = new List<Parameter>
                    {
                        new Parameter {
                            // Only grant_type is marked required, so the docs accept a request
                            // that sends grant_type alone with no username or password.
                            type = "string",
                            name = "grant_type",
                            required = true,
                            @in = "formData"
                        },
                        new Parameter
                        {
                            type = "string",
                            name = "username",
                            required = false,
                            @in = "formData"
                        },
                        new Parameter
                        {
                            type = "string",
                            name = "password",
                            required = false,
                            @in = "formData"
                        }
                    }
                }
            });
        }
    }
}
