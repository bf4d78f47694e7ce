using System;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Microsoft.AspNetCore.Builder;
using StandInServer;

namespace GARRETRA.EC.CyvaTor.Tests
{
    /// <summary>
    /// The stand-in server started in-process on a free loopback port, with the content file that
    /// ships beside it.
    /// </summary>
    public class StandIn : IDisposable
    {
        private readonly WebApplication app;

        /// <summary>The server's address, such as http://127.0.0.1:41234.</summary>
        public string Address { get; private set; }

        /// <summary>The VAT URI that callers pass to CreateSession.</summary>
        public string VatUri
        {
            get { return Address + "/sasvisualanalyticstransport"; }
        }

        public StandIn() : this(new string[0])
        {
        }

        internal StandIn(params string[] settings)
        {
            string[] args = new string[settings.Length + 1];
            args[0] = "--Port=0";
            settings.CopyTo(args, 1);
            app = StandInHost.Build(args);
            app.StartAsync().GetAwaiter().GetResult();
            Address = StandInHost.Address(app);
        }

        public TransportServiceProxy LogOn(string user = "alice", string password = "wonderland")
        {
            return TransportServiceProxy.CreateSession(VatUri, user, password, "test-device");
        }

        public void Dispose()
        {
            app.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)app).Dispose();
        }
    }

    /// <summary>
    /// The caller's part of a logon: credentials and device details, counting how often the proxy
    /// asked for credentials.
    /// </summary>
    public class LogonInfo : IVisualAnalyticsTransportLogonInfo
    {
        public int CredentialsAsked { get; private set; }

        public string DeviceId { get { return "test-device"; } }

        public string DeviceType { get { return "desktop"; } }

        public string DeviceModel { get { return "xunit"; } }

        public string OsVersion { get { return Environment.OSVersion.VersionString; } }

        public string AppVersion { get { return "1.0"; } }

        public string Locale { get { return "en-US"; } }

        public void CreateNewCredentials(out string userid, out string passwd)
        {
            CredentialsAsked++;
            userid = "alice";
            passwd = "wonderland";
        }
    }

    public static class Reports
    {
        public const string Sales = "SBIP://METASERVER/Shared Data/Sales/Sales Overview(Report)";
        public const string Churn = "SBIP://METASERVER/Shared Data/Sales/Customer Churn(Report)";
        public const string Draft = "SBIP://METASERVER/Shared Data/Inventory Draft(Report)";
        public const string SalesGuid = "6f1c2a40-0001-4c1e-9a11-000000000001";
    }
}
