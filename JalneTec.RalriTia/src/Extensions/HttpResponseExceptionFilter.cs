/*
 * Action filter that turns exceptions escaping a controller action into error responses.
 * KeyNotFoundException, or any subtype, becomes a 404 logged as a warning. Any other exception
 * becomes a 500 logged as an error. Both carry an ErrorResponse built from the exception.
 */
using JalneTec.RalriTia.WebModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace JalneTec.RalriTia.Extensions
{
    public class HttpResponseExceptionFilter: IActionFilter, IOrderedFilter
    {
        private readonly Microsoft.Extensions.Logging.ILogger log;
        public HttpResponseExceptionFilter(Microsoft.Extensions.Logging.ILogger<WebStartup> logger)
        {
            log = logger;
        }
        /// <summary>
        /// A high order places this filter among the innermost action filters, so its
        /// OnActionExecuted runs before lower-ordered filters see the result.
        /// </summary>
        public int Order => int.MaxValue - 10;

        public void OnActionExecuting(ActionExecutingContext context)
        {
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            if (context.Exception is KeyNotFoundException)
            {
                log.LogWarning(context.Exception, "Web request target not found: {Message}", context.Exception.Message);
                context.Result = new ObjectResult(new ErrorResponse(context.Exception)) { StatusCode = StatusCodes.Status404NotFound };
                // Marking the exception handled stops MVC from rethrowing it, so the Result set
                // above is what the client receives.
                context.ExceptionHandled = true;
            }
            else if (context.Exception != null)
            {
                log.LogError(context.Exception, "Error in web request: {Message}", context.Exception.Message);
                context.Result = new ObjectResult(new ErrorResponse(context.Exception)) { StatusCode = StatusCodes.Status500InternalServerError };
                context.ExceptionHandled = true;
            }
        }
    }
}
