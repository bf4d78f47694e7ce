// Stand-in for the GARRETRA servers' host: one local web server that serves the VAT REST
// stand-in and the Content Service stand-in.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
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

        /// <summary>The address the started server listens at, such as http://127.0.0.1:5080.</summary>
        public static string Address(WebApplication app)
        {
            return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        }
    }
}
