/*
 * This resource filter is applied as an attribute on a controller or action. It removes the form,
 * form-file and jQuery form value providers before model binding, so binding does not read the
 * form body.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace JalneTec.RalriTia.Extensions
{
    /// <summary>
    /// https://github.com/aspnet/Entropy/blob/master/samples/Mvc.FileUpload/FileUploadController.cs
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited =true)]
    public class DisableFormValueModelBindingAttribute : Attribute, IResourceFilter
    {
        public void OnResourceExecuting(ResourceExecutingContext context)
        {
            IList<IValueProviderFactory> factories = context.ValueProviderFactories;
            // Iterates backwards so each RemoveAt does not shift the indices still to be visited.
            for (var i = factories.Count - 1; i >= 0; i--)
            {
                var factory = factories[i];
                if (factory is FormValueProviderFactory ||
                    factory is FormFileValueProviderFactory ||
                    factory is JQueryFormValueProviderFactory)
                {
                    factories.RemoveAt(i);
                }
            }
        }

        public void OnResourceExecuted(ResourceExecutedContext context)
        {
        }
    }
}
