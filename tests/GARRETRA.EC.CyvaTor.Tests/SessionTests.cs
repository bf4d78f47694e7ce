using System;
using System.Threading;
using GARRETRA.EC.CyvaTor.VisualAnalyticsTransport;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class SessionTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public SessionTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void LogOnReadsTheLogonResponse()
        {
            using (TransportServiceProxy proxy = standIn.LogOn())
            {
                Assert.Equal(0, proxy.logonResponse.ReturnCode);
                Assert.Equal("GARRETRA Visual Analytics (stand-in)", proxy.logonResponse.Title);
                Assert.Equal("Report", Assert.Single(proxy.logonResponse.SupportedTypes).name);
                Assert.Equal(standIn.Address, proxy.BaseUrl);
            }
        }

        [Fact]
        public void WrongPasswordEndsInTransportException()
        {
            TransportException ex = Assert.Throws<TransportException>(() => standIn.LogOn("alice", "wrong"));
            Assert.Equal("Invalid user id or password", ex.Message);
            Assert.Equal(1, ex.TransportResponse.ReturnCode);
        }
    }
}
