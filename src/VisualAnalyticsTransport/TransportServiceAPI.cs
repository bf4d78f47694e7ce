using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GARRETRA.EC.CyvaTor.VisualAnalyticsTransport
{
    /// <summary>
    /// Provides APIs to interact with the GARRETRA middle tier embedded web services (Transport Services) part of the GARRETRA 
    /// Visual Analytics Transport service.
    /// </summary>
    public static class TransportServiceAPI
    {
        /// <summary>
        /// Makes an Http/Https web request. This method is synchronous and waiting for the web response.
        /// </summary>
        /// <param name="requestUri">Request URI.</param>
        /// <param name="requestMethod">The HTTP method for sending the request.</param>
        /// <param name="requestPayload">Payload of the HTTP call.</param>
        /// <param name="headers">Collection of HTTP headers.</param>
        /// <param name="acceptHeaderType">Accept content-type HTTP request header.</param>
        /// <param name="sessionCookieContainer">Cookies associated with the HTTP request.</param>
        /// <param name="allowRedirect">Gets or sets a value that indicates whether the request should follow redirection responses.</param>
        public static HttpWebResponse MakeHttpWebRequest(System.Uri requestUri, WebRequestMethod requestMethod = WebRequestMethod.GET, string requestPayload = null,
            WebHeaderCollection headers = null, string acceptHeaderType = "application/xml", CookieContainer sessionCookieContainer = null, bool allowRedirect = true)
        {
            var request = (HttpWebRequest)WebRequest.Create(requestUri);
            request.Method = requestMethod.ToString();

            // A null container means cookies from the response are neither sent nor kept.
            request.CookieContainer = sessionCookieContainer;
            request.AllowAutoRedirect = allowRedirect;

            if (headers != null)
            {
                request.Headers.Add(headers);
            }

            switch (requestMethod)
            {
                case WebRequestMethod.GET:
                case WebRequestMethod.DELETE:
                    // Accept is set only for GET and DELETE; PUT and POST send the fixed XML
                    // content type instead and ignore acceptHeaderType.
                    request.Accept = acceptHeaderType;
                    break;
                case WebRequestMethod.PUT:
                case WebRequestMethod.POST:
                    request.ContentType = "text/xml;charset=UTF-8";
                    // With an empty or null payload no body is written, so PUT and POST go out
                    // with the content type but no request stream.
                    if (!String.IsNullOrEmpty(requestPayload))
                    {
                        var encoding = new UTF8Encoding();
                        byte[] encodedPayload = encoding.GetBytes(requestPayload);
                        // ContentLength is the UTF-8 byte count, not the character count; "é" is
                        // one character but two bytes.
                        request.ContentLength = encodedPayload.LongLength;
                        using (Stream requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(encodedPayload, 0, encodedPayload.Length);
                        }
                    }
                    break;
            }

            // GetResponse throws WebException for error status codes, so callers only ever receive
            // a response for a successful request. The caller owns the response and must dispose
            // it.
            var response = (HttpWebResponse)request.GetResponse();
            

            return response;
        }        

        /// <summary>
        /// Retrieves the services registry that is the list of Backend Services Service.
        /// </summary>
        /// <param name="serviceRegistryUri">Services registry URI.</param>
        /// <param name="sessionCookieContainer">Cookies associated with the HTTP request.</param>
        /// <returns>Dictionary of services, indexed by service names.</returns>
        private static Dictionary<string, ServiceMetadata> RetrieveServicesRegistry(Uri serviceRegistryUri, CookieContainer sessionCookieContainer = null)
        {
            var retval = new Dictionary<string, ServiceMetadata>();
            // The query string is appended to the raw original text, so the input URI is expected
            // to carry no query of its own.
            Uri servicesRegistryUri = new Uri(serviceRegistryUri.OriginalString
                                              + String.Format(CultureInfo.InvariantCulture, "?types=REST"));

            HttpWebResponse response = MakeHttpWebRequest(servicesRegistryUri, WebRequestMethod.GET, null,
                null, "application/xml", sessionCookieContainer);
            using (response)
            using (Stream responseStream = response.GetResponseStream())
            using (var xmlReader = XmlReader.Create(responseStream))
            {
                // MoveToContent skips the declaration and whitespace so the loop starts on the
                // root element.
                xmlReader.MoveToContent();
                while (!xmlReader.EOF)
                {
                    if(xmlReader.NodeType == XmlNodeType.Element && xmlReader.Name == "service")
                    {
                        // use XNode to read from root (<service>) node and get back an XElement
                        var serviceXML = XNode.ReadFrom(xmlReader) as XElement;
                        var service = new ServiceMetadata(serviceXML);
                        // Add throws on a repeated key, so a registry listing two services with
                        // the same Name fails the whole call instead of keeping either one.
                        retval.Add(service.Name, service);
                    } 
                    else
                    {
                        // Only non-service nodes advance here; XNode.ReadFrom already moves the
                        // reader past the consumed service element, so an extra Read would skip a
                        // sibling.
                        xmlReader.Read();
                    }
                }                
            }
            return retval;
        }        
    }
}
