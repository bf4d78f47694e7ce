// Stand-in for the GARRETRA servers: starts the local stand-in server.
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace StandInServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            WebApplication app = StandInHost.Build(args);
            app.Start();
            var settings = (StandInSettings)app.Services.GetService(typeof(StandInSettings));
            Console.WriteLine("Stand-in VAT service: {0}/{1}", StandInHost.Address(app), settings.TransportPath);
            Console.WriteLine("Stand-in Content Service: {0}{1}", StandInHost.Address(app), StandInHost.ContentServicePath);
            app.WaitForShutdown();
        }
    }
}
