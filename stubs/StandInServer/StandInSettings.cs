// Stand-in for the GARRETRA servers' settings: what the stand-in answers from its configuration.
namespace StandInServer
{
    /// <summary>
    /// The stand-in's settings, read from the command line (for instance --Port=5080).
    /// </summary>
    public class StandInSettings
    {
        /// <summary>Loopback port to listen on; 0 picks a free one.</summary>
        public int Port { get; set; } = 5080;

        /// <summary>The content file: users, folders, reports and software components.</summary>
        public string ContentFile { get; set; } = "content.xml";

        /// <summary>The path segment the client's BaseUrl cuts at; every VAT path hangs off it.</summary>
        public string TransportPath { get; set; } = "sasvisualanalyticstransport";

        /// <summary>transportservicesversion of getServerConfig; above 6.2 reports are generated in the background.</summary>
        public string Version { get; set; } = "7.1";

        /// <summary>Whether the VAT answers are written indented, with whitespace between the elements.</summary>
        public bool IndentAnswers { get; set; } = false;

        /// <summary>Seconds a session may stay unused before it ends.</summary>
        public double SessionIdleSeconds { get; set; } = 1800;

        /// <summary>Seconds a background report generation takes.</summary>
        public double GenerationSeconds { get; set; } = 1;

        public string Title { get; set; } = "GARRETRA Visual Analytics (stand-in)";

        public string Banner { get; set; } = "Welcome to the stand-in server";

        public bool SearchAvailable { get; set; } = true;

        public bool AllowGuest { get; set; } = false;

        public int PasscodeAttempts { get; set; } = 5;

        public int PasscodeTimeout { get; set; } = 300;

        /// <summary>Where the stored-process path redirects to.</summary>
        public string StoredProcessWebAppUrl { get; set; } = "http://localhost:8080/storedprocesswebapp";

        /// <summary>ShowThumbnails of the Content Service.</summary>
        public bool ShowThumbnails { get; set; } = true;
    }
}
