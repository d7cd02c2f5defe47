/*
 * Action filter that checks DataAnnotations validation attributes placed directly on action
 * parameters before the action runs. It adds one model-state error for each attribute that fails.
 * If model state is then invalid, whether from these checks or from earlier binding, it throws
 * ArgumentException with every message joined by " | ". CustomExceptionFilterAttribute turns that
 * exception into 400.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.ModelBinding;

namespace Gateway.Filters
{
    public class WebApiModelStateFilterAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            var paramDescriptors = actionContext.ActionDescriptor.GetParameters();
            foreach (var param in paramDescriptors)
            {
                // Parameters with no bound argument are skipped, so their attributes are never
                // evaluated.
                if (actionContext.ActionArguments.ContainsKey(param.ParameterName))
                {
                    Validate(param, actionContext.ActionArguments[param.ParameterName], actionContext.ModelState);
                }
            }

            if (!actionContext.ModelState.IsValid)
            {
                throw new ArgumentException(String.Join(" | ",actionContext.ModelState.Values.SelectMany(v => v.Errors).Select(modelError => {
                    // An error with neither a message nor an exception contributes an empty
                    // string, giving output such as "a is required |  | b is invalid".
                    string errorMessage = string.Empty;
                    if (modelError.ErrorMessage != string.Empty)
                    {
                        errorMessage = modelError.ErrorMessage;
                    }
                    else if (modelError.Exception != null && modelError.Exception.Message != string.Empty)
                    {
                        errorMessage = modelError.Exception.Message;
                    }
                    return errorMessage;
                })));
            }
        }

        private void Validate(HttpParameterDescriptor httpParameterDescriptor, object argument, System.Web.Http.ModelBinding.ModelStateDictionary modelState)
        {
            var attributes = httpParameterDescriptor.GetCustomAttributes<ValidationAttribute>();
            foreach (var validationAttribute in attributes)
            {
                if(!validationAttribute.IsValid(argument))
                {
                    // The error is recorded under the parameter name, and its message is formatted
                    // with that name rather than a display name.
                    modelState.AddModelError(httpParameterDescriptor.ParameterName, validationAttribute.FormatErrorMessage(httpParameterDescriptor.ParameterName));
                }
            }
        }
    }
}
