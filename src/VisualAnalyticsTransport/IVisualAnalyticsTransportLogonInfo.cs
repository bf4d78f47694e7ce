using System;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// <p>Platform abstraction for login and logout to VAT service.
    /// The platform class should provide values for attributes that identify the device or application being used,
    /// and produce access credentials either from a login screen to prompt the user or from a local store of credentials.</p>
    /// </summary>
    public interface IVisualAnalyticsTransportLogonInfo
    {
        /// <summary>
        /// A unique identifier for the device. May be null or empty.
        /// </summary>
        String DeviceId { get; }

        /// <summary>
        /// The type of the device. May be null.
        /// </summary>
        String DeviceType { get; }

        /// <summary>
        /// The model of the device. May be null or empty.
        /// </summary>
        String DeviceModel { get; }

        /// <summary>
        /// The version of the operating system runnign on the device. May be null or empty.
        /// </summary>
        String OsVersion { get; }
            
        /// <summary>
        /// The version of the application.
        /// </summary>
        String AppVersion { get; }

        /// <summary>
        /// Language Locale of the App.
        /// </summary>
        String Locale { get; }
   
        /// <summary>
        /// Creates new login credentials.
        /// </summary>
        /// <param name="userid">String that is set to the userid for the login credentials.</param>
        /// <param name="passwd">String that is set to the password for the login credentials.</param>
        void CreateNewCredentials(out String userid, out String passwd);
    }
}
