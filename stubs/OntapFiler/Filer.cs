// Stand-in for the NetApp storage system (a device, not rebuilt): serves ONTAPI on loopback and
// answers each API with the outputs that the state file holds for it, read again on every request.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace OntapFiler
{
    public static class Filer
    {
        static readonly XNamespace Namespace = "http://www.netapp.com/filer/admin";

        // dotnet run --project stubs/OntapFiler -- PORT stubs/OntapFiler/filer.xml
        static void Main(string[] args)
        {
            Serve(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        // Serves until the returned listener is closed.
        public static HttpListener Serve(int port, string statePath)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        answer(listener.GetContext(), statePath);
                    }
                    catch (Exception ex) when (listener.IsListening)
                    {
                        Console.Error.WriteLine(ex.Message);
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            return listener;
        }

        static void answer(HttpListenerContext context, string statePath)
        {
            XElement state = XElement.Load(statePath);
            string credentials = (string)state.Attribute("user") + ":" + (string)state.Attribute("password");
            if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)))
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                return;
            }

            // Only the API name is read and its arguments are ignored, so every call gets all
            // outputs stored for it, where ONTAP answers perf-object-get-instances only for the
            // instances asked for.
            string api = XElement.Load(context.Request.InputStream).Elements().First().Name.LocalName;
            XElement outputs = state.Element(api);
            XElement results = new XElement(Namespace + "results", outputs == null
                ? new object[] { new XAttribute("status", "failed"), new XAttribute("errno", 13005), new XAttribute("reason", "Unable to find API: " + api) }
                : new object[] { new XAttribute("status", "passed"), outputs.Elements() });
            context.Response.ContentType = "text/xml";
            context.Response.Close(Encoding.UTF8.GetBytes(new XElement(Namespace + "netapp", new XAttribute("version", "1.3"), results).ToString()), false);
        }
    }
}
