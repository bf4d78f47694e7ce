// Stand-in for the GARRETRA servers' host: one local web server that serves the VAT REST
// stand-in and the Content Service stand-in.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.Xml;
using System.Xml.Linq;
using GARRETRA.EC.CyvaTor.GARRETRAContentService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SoapCore;

namespace StandInServer
{
    public static class StandInHost
    {
        /// <summary>The path the Content Service stand-in answers at.</summary>
        public const string ContentServicePath = "/GARRETRAContentService/Service.svc";

        /// <summary>
        /// Builds the server from the command line's settings (--Port, --ContentFile, --Version,
        /// --SessionIdleSeconds ...). It listens on 127.0.0.1 only.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = args,
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var settings = new StandInSettings();
            builder.Configuration.Bind(settings);
            string contentFile = Path.IsPathRooted(settings.ContentFile) || File.Exists(settings.ContentFile)
                ? settings.ContentFile : Path.Combine(AppContext.BaseDirectory, settings.ContentFile);
            var content = new ContentStore(contentFile);
            var vat = new VatService(settings, content);

            builder.WebHost.UseUrls("http://127.0.0.1:" + settings.Port);
            builder.Services.AddSingleton(settings);
            builder.Services.AddSingleton(content);
            builder.Services.AddSingleton(vat);
            builder.Services.AddHttpContextAccessor();
            builder.Services.AddSoapCore();
            builder.Services.AddSoapMessageProcessor(async (message, httpContext, next) => AddNilResult(await next(message)));
            builder.Services.AddScoped<IService, ContentService>();

            WebApplication app = builder.Build();
            app.UseRouting();
            ((Microsoft.AspNetCore.Routing.IEndpointRouteBuilder)app).UseSoapEndpoint<IService>(ContentServicePath, new SoapEncoderOptions(), SoapSerializer.DataContractSerializer);
            app.Map(vat.BasePath + "/onebi/{**rest}", (HttpContext ctx, string rest) => vat.Handle(ctx, rest ?? ""));
            app.MapGet(vat.BasePath + "/storedprocess", (HttpContext ctx) =>
            {
                ctx.Response.StatusCode = StatusCodes.Status301MovedPermanently;
                ctx.Response.Headers.Location = settings.StoredProcessWebAppUrl;
            });
            return app;
        }

        /// <summary>
        /// SoapCore leaves a null result out of the reply, and a WCF client then loses the out
        /// parameters that follow it (errorMessage); put the result back as a nil element.
        /// </summary>
        private static Message AddNilResult(Message reply)
        {
            if (reply == null || reply.IsFault || reply.IsEmpty)
            {
                return reply;
            }
            XElement body;
            using (XmlDictionaryReader reader = reply.GetReaderAtBodyContents())
            {
                body = (XElement)XNode.ReadFrom(reader);
            }
            // The out parameters come back here as the raw text SoapCore wrote them in; read them as elements.
            body = XElement.Parse(string.Format("<{0} xmlns=\"{1}\">{2}</{0}>", body.Name.LocalName, body.Name.NamespaceName,
                string.Concat(body.Nodes().Select(n => n is XText ? ((XText)n).Value : n.ToString()))));
            XName result = body.Name.Namespace + (body.Name.LocalName.Substring(0, body.Name.LocalName.Length - "Response".Length) + "Result");
            if (body.Element(result) == null)
            {
                body.AddFirst(new XElement(result, new XAttribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "nil", true)));
            }
            Message fixedReply = Message.CreateMessage(reply.Version, reply.Headers.Action, XmlReader.Create(new StringReader(body.ToString(SaveOptions.DisableFormatting))));
            fixedReply.Headers.CopyHeadersFrom(reply);
            fixedReply.Properties.CopyProperties(reply.Properties);
            return fixedReply;
        }

        /// <summary>The address the started server listens at, such as http://127.0.0.1:5080.</summary>
        public static string Address(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }
    }
}
