// Replacement for NetApp's ONTAPI client library, which no registry serves: sends one ONTAPI
// request over HTTP or HTTPS with Basic authentication and gives back its results element.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace NetApp.Manage
{
    public class NaServer
    {
        readonly HttpClient client;
        readonly Uri url;

        public NaServer(string host, int port, bool useHttps, string user, string password, int timeoutSeconds)
        {
            url = new UriBuilder(useHttps ? "https" : "http", host, port, "/servlets/netapp.servlets.admin.XMLrequest_filer").Uri;
            client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
        }

        public NaElement Invoke(NaElement request)
        {
            // This stub always sends version 1.3, whereas NetApp's NaServer writes the ONTAPI
            // version given to its constructor into this attribute.
            XElement netapp = new XElement(NaElement.Namespace + "netapp", new XAttribute("version", "1.3"), request.Element);
            string body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + netapp.ToString(SaveOptions.DisableFormatting);
            HttpResponseMessage response;
            try
            {
                response = client.Send(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, "text/xml") });
            }
            catch (TaskCanceledException)
            {
                throw new TimeoutException(string.Format("No answer from {0} within {1} s", url, client.Timeout.TotalSeconds));
            }
            catch (HttpRequestException ex)
            {
                throw new NaProtocolException("No connection to " + url, ex);
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new NaAuthException("Authorization failed at " + url);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new NaProtocolException(string.Format("HTTP {0} from {1}", (int)response.StatusCode, url), null);
            }

            XElement results;
            try
            {
                results = XElement.Load(response.Content.ReadAsStream()).Elements().FirstOrDefault(e => e.Name.LocalName == "results");
            }
            catch (XmlException ex)
            {
                throw new NaProtocolException("No ONTAPI answer from " + url, ex);
            }
            if (results == null)
            {
                throw new NaProtocolException("No ONTAPI answer from " + url, null);
            }
            if ((string)results.Attribute("status") == "failed")
            {
                throw new NaApiFailedException((string)results.Attribute("reason"), (int?)results.Attribute("errno") ?? 0);
            }
            return new NaElement(results);
        }
    }
}
