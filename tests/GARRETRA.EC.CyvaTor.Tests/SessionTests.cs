/*
 * Tests the session life of TransportServiceProxy: logon and its parsed response, a failed logon,
 * and logging on again after an idle timeout when a LogonInfo supplies credentials. It also covers
 * Logout and Dispose ending the session, server config without logon, and errors for a stopped
 * server or an unknown method. Tests that need other server settings start their own StandIn with
 * "--Name=value" settings and dispose it at the end; the rest share the class fixture.
 */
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
        public void IndentedAnswersListEachSupportedTypeOnce()
        {
            // With indented answers, the whitespace between elements must not make a supported
            // type appear twice, either in the logon response or in GetServerConfig.
            using (var indenting = new StandIn("--IndentAnswers=true"))
            using (TransportServiceProxy proxy = indenting.LogOn())
            {
                Assert.Equal("Report", Assert.Single(proxy.logonResponse.SupportedTypes).name);
                Assert.Equal("Report", Assert.Single(TransportServiceProxy.GetServerConfig(indenting.VatUri).SupportedTypes).name);
            }
        }

        [Fact]
        public void WrongPasswordEndsInTransportException()
        {
            // A wrong password throws TransportException, with the server's reason as the message
            // and ReturnCode 1.
            TransportException ex = Assert.Throws<TransportException>(() => standIn.LogOn("alice", "wrong"));
            Assert.Equal("Invalid user id or password", ex.Message);
            Assert.Equal(1, ex.TransportResponse.ReturnCode);
        }

        [Fact]
        public void ProxyLogsOnAgainWhenTheSessionExpired()
        {
            // Sessions here go idle after 1 second, so the 1500 ms sleep expires the session. A
            // proxy built from a LogonInfo then asks for credentials again and the call succeeds,
            // raising CredentialsAsked from 1 at creation to 2.
            using (var shortSessions = new StandIn("--SessionIdleSeconds=1"))
            {
                var logonInfo = new LogonInfo();
                using (TransportServiceProxy proxy = TransportServiceProxy.CreateSession(shortSessions.VatUri, logonInfo))
                {
                    Assert.NotNull(proxy.GetUserCapabilities());
                    Thread.Sleep(1500);
                    CapabilitiesResponse capabilities = proxy.GetUserCapabilities();
                    Assert.Contains("comment", capabilities.Capabilities);
                    Assert.Equal(2, logonInfo.CredentialsAsked);
                }
            }
        }

        [Fact]
        public void ExpiredSessionWithoutLogonInfoFails()
        {
            // With the same expiry but no LogonInfo, the proxy cannot log on again, and the
            // request's WebException reaches the caller.
            using (var shortSessions = new StandIn("--SessionIdleSeconds=1"))
            using (TransportServiceProxy proxy = shortSessions.LogOn())
            {
                Thread.Sleep(1500);
                Assert.Throws<System.Net.WebException>(() => proxy.GetUserCapabilities());
            }
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            TransportServiceProxy proxy = standIn.LogOn();
            // After Logout, calls throw InvalidOperationException with "User not logged on", and a
            // later Dispose must not throw.
            proxy.Logout();
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(() => proxy.GetHistory());
            Assert.Equal("User not logged on", ex.Message);
            proxy.Dispose();
        }

        [Fact]
        public void DisposeLogsOff()
        {
            var logonInfo = new LogonInfo();
            TransportServiceProxy proxy = TransportServiceProxy.CreateSession(standIn.VatUri, logonInfo);
            // Dispose ends the session as Logout does; credentials were asked for only once, at
            // creation.
            proxy.Dispose();
            Assert.Throws<InvalidOperationException>(() => proxy.GetFolderContent());
            Assert.Equal(1, logonInfo.CredentialsAsked);
        }

        [Fact]
        public void ServerConfigNeedsNoLogon()
        {
            ServerConfigResponse config = TransportServiceProxy.GetServerConfig(standIn.VatUri);
            Assert.Equal(0, config.ReturnCode);
            Assert.Equal("7.1", config.sTransportServicesVersion);
            Assert.True(config.SearchAvailable);
            Assert.Equal(5, config.PasscodeAttempts);
        }

        [Fact]
        public void ServerConfigOfAServerThatIsDownIsReturnCodeMinusOne()
        {
            string uri;
            // The server is disposed straight away, so its address no longer answers.
            // GetServerConfig then returns ReturnCode -1 with reason EXECUTION_FAILURE instead of
            // throwing.
            using (var stopped = new StandIn())
            {
                uri = stopped.VatUri;
            }
            ServerConfigResponse config = TransportServiceProxy.GetServerConfig(uri);
            Assert.Equal(-1, config.ReturnCode);
            Assert.Equal("EXECUTION_FAILURE", config.Reason);
        }

        [Fact]
        public void UnknownMethodIsReportedAsNotFound()
        {
            using (TransportServiceProxy proxy = standIn.LogOn())
            {
                TransportException ex = Assert.Throws<TransportException>(
                    () => proxy.MakeHttpWebRequest(new Uri(standIn.VatUri + "/onebi/services/noSuchMethod")));
                Assert.Equal("The method does not exist", ex.Message);
            }
        }
    }
}
