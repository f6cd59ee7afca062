/*
 * Configures Web API: controllers are chosen by a namespace-aware selector, a format=json or
 * format=xml query string forces the matching formatter, and JSON output leaves out null
 * properties.
 */
using System;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Mvc;
using System.Web.Routing;
using Jalnorel.UI.Framework.Web.Http;
using Newtonsoft.Json;

namespace Jalnorel.UI.App_Start
{
    public class WebApiConfig
    {
        public static void Register(HttpConfiguration httpConfiguration)
        {
            httpConfiguration.Services.Replace(typeof(IHttpControllerSelector), new NamespaceHttpControllerSelector(GlobalConfiguration.Configuration));
            httpConfiguration.Formatters.JsonFormatter.MediaTypeMappings.Add(new System.Net.Http.Formatting.QueryStringMapping("format", "json", new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")));
            httpConfiguration.Formatters.XmlFormatter.MediaTypeMappings.Add(new System.Net.Http.Formatting.QueryStringMapping("format", "xml", new System.Net.Http.Headers.MediaTypeHeaderValue("application/xml")));
            // Lets the JSON formatter answer requests whose Accept header asks for text/html, such
            // as plain browser requests.
            httpConfiguration.Formatters.JsonFormatter.SupportedMediaTypes.Add(new System.Net.Http.Headers.MediaTypeHeaderValue("text/html"));
            // Replaces the whole settings object, so earlier serializer settings are dropped
            // rather than merged.
            httpConfiguration.Formatters.JsonFormatter.SerializerSettings = new Newtonsoft.Json.JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
        }
    }
}
