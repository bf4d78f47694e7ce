/*
 * Runs the Example program's Main against the shared StandIn server and searches what it printed.
 * Console.Out is swapped for a StringWriter while Main runs so that its output can be checked
 * afterwards.
 */
using System;
using System.IO;
using Xunit;

namespace GARRETRA.EC.CyvaTor.Tests
{
    public class ExampleTests : IClassFixture<StandIn>
    {
        private readonly StandIn standIn;

        public ExampleTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        [Fact]
        public void ExamplePrintsWhatItReadFromBothServers()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // Console output is process-wide, so the old writer is put back in the finally block
            // even if Main throws; otherwise later tests would keep writing into this buffer.
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Example.Program.Main(new[] { standIn.VatUri, "alice", "wonderland" }));
            }
            finally
            {
                Console.SetOut(console);
            }
            string printed = output.ToString();
            Assert.Contains("Report Inventory Draft: A draft without any visual element yet", printed);
            Assert.Contains("Favorite: Inventory Draft", printed);
            Assert.Contains("Content Service: Inventory Draft is a Report at SBIP://METASERVER/Shared Data/Inventory Draft(Report)", printed);
            Assert.Contains("Logged off", printed);
        }
    }
}
