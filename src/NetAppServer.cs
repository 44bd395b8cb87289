/*
 * Wraps one storage-system connection and flattens ONTAPI answers into dictionaries from field or
 * counter name to text. Every request passes through invoke, which logs the API name first;
 * exceptions from NaServer are not caught here. getSystemCounter makes three calls in order: it
 * picks a node from the node list, asks for the system counters of the instance named like that
 * node, and counts the spare disks whose original owner has that name.
 */
using System.Collections.Generic;
using System.Linq;

using Lordalix.Logging;
using NetApp.Manage;
using NetAppUtils;

namespace NetAppOntapAPI
{
    // The ONTAPI calls of the sensor against one storage system.
    public class NetAppServer
    {
        static readonly string[] NODE_FIELDS = { "is-node-healthy", "env-over-temperature", "env-failed-fan-count", "env-failed-fan-message",
            "env-failed-power-supply-count", "env-failed-power-supply-message", "nvram-battery-status" };
        static readonly string[] SYSTEM_COUNTERS = { "memory", "uptime", "num_processors", "total_processor_busy", "cpu_elapsed_time" };

        readonly NaServer server;
        readonly Logger logger;
        readonly string info;

        public NetAppServer(string host, int port, string user, string password, bool useHttps, int timeout, ref Logger logger)
        {
            server = new NaServer(host, port, useHttps, user, password, timeout);
            this.logger = logger;
            // Holds scheme, host, port and user, but not the password.
            info = string.Format("{0}://{1}:{2} user {3}", useHttps ? "https" : "http", host, port, user);
        }

        public string Info()
        {
            return info;
        }

        NaElement invoke(NaElement request)
        {
            logger.Debug("ONTAPI call: " + request.Name);
            return server.Invoke(request);
        }

        // The named children that are present; an absent one leaves its key out.
        static Dictionary<string, string> copy(NaElement element, params string[] names)
        {
            // A child that is present but empty maps to an empty string.
            return names.Where(n => element.GetChild(n) != null).ToDictionary(n => n, n => element.GetChildContent(n));
        }

        public Dictionary<string, string> getVersion()
        {
            NaElement tuple = invoke(new NaElement("system-get-version")).GetChild("version-tuple/system-version-tuple");
            return copy(tuple, "generation", "major", "minor");
        }

        public Dictionary<string, string> getAPIVersion()
        {
            return copy(invoke(new NaElement("system-get-ontapi-version")), "major-version", "minor-version");
        }

        // Health of the node with this uuid (the first node when it is empty), its system counters and its spare disks.
        public Dictionary<string, string> getSystemCounter(string nodeUuid)
        {
            // A null or empty uuid takes the first node in the answer.
            NaElement node = invoke(new NaElement("system-node-get-iter")).GetChildren("attributes-list/node-details-info")
                .FirstOrDefault(n => string.IsNullOrEmpty(nodeUuid) || n.GetChildContent("node-uuid") == nodeUuid);
            if (node == null)
            {
                throw new KeyNotFoundException("No node with uuid " + nodeUuid);
            }
            Dictionary<string, string> results = copy(node, NODE_FIELDS);
            // The node's name, not its uuid, selects the counter instance and the spare disks
            // below.
            string name = node.GetChildContent("node");

            NaElement counters = new NaElement("counters");
            foreach (string counter in SYSTEM_COUNTERS)
            {
                counters.AddChild("counter", counter);
            }
            // The request names the system object, the one instance named like the node, and the
            // five counter names from SYSTEM_COUNTERS.
            NaElement request = new NaElement("perf-object-get-instances").AddChild("objectname", "system")
                .AddChild(new NaElement("instances").AddChild("instance", name)).AddChild(counters);
            // First throws InvalidOperationException if no instance in the answer carries the
            // node's name.
            NaElement instance = invoke(request).GetChildren("instances/instance-data").First(i => i.GetChildContent("name") == name);
            foreach (NaElement data in instance.GetChildren("counters/counter-data"))
            {
                // Each counter in the answer is added under its own name, so a counter the system
                // leaves out is simply absent from the result.
                results[data.GetChildContent("name")] = data.GetChildContent("value");
            }

            List<NaElement> spares = invoke(new NaElement("aggr-spare-get-iter")).GetChildren("attributes-list/aggr-spare-disk-info")
                .Where(s => s.GetChildContent("original-owner") == name).ToList();
            results["count_spare_disks"] = spares.Count.ToString();
            // Each size goes through Utils.Convert, so a missing or non-numeric size throws
            // FormatException naming local-usable-data-size. With no spares the sum is 0.
            results["spare_size_useable"] = spares.Sum(s => Utils.Convert<long>(s.GetChildContent("local-usable-data-size"), "local-usable-data-size")).ToString();
            // This is "true" only when the count is 0.
            results["spareDisks"] = spares.Count == 0 ? "true" : "false";
            return results;
        }
    }
}
