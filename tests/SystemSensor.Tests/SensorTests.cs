using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

using Xunit;

namespace SystemSensor.Tests
{
    // Each test serves a copy of the sample state from the stand-in in-process and runs the built
    // program as its own process, as the monitor does.
    public class SensorTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so folder, port and listener are never
        /// shared between tests.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly string state;
        readonly int port = FreePort();
        readonly HttpListener filer;

        public SensorTests()
        {
            state = Path.Combine(dir, "filer.xml");
            // The sample filer.xml has to sit beside the test assembly in the build output.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "filer.xml"), state);
            filer = OntapFiler.Filer.Serve(port, state);
        }

        public void Dispose()
        {
            filer.Close();
            Directory.Delete(dir, true);
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static XElement Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SystemSensor.dll"));
            // ArgumentList passes each argument as one item, so values holding '=' need no
            // quoting.
            args.ToList().ForEach(start.ArgumentList.Add);
            using Process process = Process.Start(start);
            // ReadToEnd returns once the program closes its output. The exit code is not checked,
            // and output that is not one XML document makes Parse throw.
            return XElement.Parse(process.StandardOutput.ReadToEnd());
        }

        // Argument names are matched without regard to case, and a value may hold '='.
        XElement RunSensor(params string[] args)
        {
            string[] login = { "-Host=localhost", "-Port=" + port, "-https=0", "-User=admin", "-password=net=app1", "-SensorID=7", "-Cache=" + dir };
            // The extra arguments come after the login, and parseArguments lets a later value
            // overwrite an earlier one, so '-Password=wrong' replaces the login's password.
            return Run(login.Concat(args).ToArray());
        }

        static Dictionary<string, string> Channels(XElement prtg)
        {
            return prtg.Elements("result").ToDictionary(r => (string)r.Element("channel"), r => (string)r.Element("value"));
        }

        void EditState(string from, string to)
        {
            // Replace changes every occurrence, so each edited text should occur only where it is
            // meant to change.
            File.WriteAllText(state, File.ReadAllText(state).Replace(from, to));
        }

        /// <summary>
        /// No -Host is given. With the valid port '443' the missing-Host check fails, while '70000'
        /// and 'https' are rejected during parsing, which stops before that check.
        /// </summary>
        [Theory]
        [InlineData("-Port=443", "Host")]
        [InlineData("-Port=70000", "Port")]
        [InlineData("-Port=https", "Port")]
        public void BadArgumentsGiveAnErrorNamingTheArgument(string port, string argument)
        {
            XElement prtg = Run("-User=u", "-Password=p", "-SensorID=1", port);
            Assert.Equal("1", (string)prtg.Element("error"));
            Assert.Contains(argument, (string)prtg.Element("text"));
        }

        [Fact]
        public void NodeStatusOfBothNodes()
        {
            string log = Path.Combine(dir, "debug.log");
            XElement first = RunSensor("-Debug=" + log);
            Assert.Equal("OK", (string)first.Element("text"));
            // There is no CPU channel here, because a first run has no cached reading to compare
            // with.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Memory"] = "17179869184", ["Uptime"] = "8640000", ["Spare size usable"] = "1919850381312",
                ["Spare disks low"] = "1", ["Spare disks #"] = "2", ["Node Health"] = "1", ["Temperature"] = "0",
                ["Failed Fans"] = "0", ["Failed PSU"] = "0", ["NVRAM Battery"] = "0"
            }, Channels(first));
            Assert.Contains("Ontapi: 1.110", File.ReadAllText(log));

            XElement second = RunSensor("-NodeUUID=7b6e4f3d-8f4b-11e6-9b1c-00a098d4e2a1");
            Assert.Equal("PSU1 has failed.", (string)second.Element("text"));
            // Values are joined in the listed order, so for this node Spare disks low is 2 and
            // Spare disks # is 0.
            Assert.Equal("0 1 1 1 1 2 0 432000", string.Join(" ", new[] { "Node Health", "Temperature", "Failed Fans", "Failed PSU",
                "NVRAM Battery", "Spare disks low", "Spare disks #", "Uptime" }.Select(c => Channels(second)[c])));
        }

        [Fact]
        public void CpuFromTwoReadings()
        {
            // Counters this large are cached in exponent form.
            EditState(">12000000000<", ">150000000000000000<");
            EditState(">8640000000000<", ">200000000000000000<");
            Assert.DoesNotContain("CPU", Channels(RunSensor()).Keys);
            // With -SensorID=7 and -Cache set to this folder, the cache file is named after sensor
            // 7. double.ToString writes 150000000000000000 as 1.5E+17, which SensorSetting reads
            // back with double.Parse.
            Assert.Contains("1.5E+17", File.ReadAllText(Path.Combine(dir, "Cache of Sensor 7.xml")));

            EditState(">150000000000000000<", ">150000003000000000<");
            // Between runs the first counter rises by 3000000000 and the second by 1000000000.
            EditState(">200000000000000000<", ">200000001000000000<");
            // 100 * (3E+9 / 1E+9 / 4 processors)
            Assert.Equal("75", Channels(RunSensor())["CPU"]);

            // After a reboot the counters restart below the cached ones: no CPU channel this run.
            EditState(">150000003000000000<", ">3000000000<");
            EditState(">200000001000000000<", ">1000000000<");
            Assert.DoesNotContain("CPU", Channels(RunSensor()).Keys);
        }

        [Fact]
        public void LegacyOntapHasNoMemoryChannel()
        {
            EditState("<generation>9</generation><major>1</major>", "<generation>8</generation><major>2</major>");
            EditState("<counter-data><name>memory</name><value>16384</value></counter-data>", "");
            Dictionary<string, string> channels = Channels(RunSensor());
            Assert.DoesNotContain("Memory", channels.Keys);
            // This is the ten channels of a first run, minus Memory.
            Assert.Equal(9, channels.Count);
        }

        [Fact]
        public void FailuresGiveErrors()
        {
            Assert.StartsWith("Bad login/password", (string)RunSensor("-Password=wrong").Element("text"));
            Assert.Equal("Error", (string)RunSensor("-NodeUUID=no-such-node").Element("text"));

            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The listener never accepts, so the connection waits in its queue unanswered until
            // the one-second timeout ends the request.
            XElement timeout = RunSensor("-Timeout=1", "-Port=" + ((IPEndPoint)silent.LocalEndpoint).Port);
            silent.Stop();
            Assert.StartsWith("Timeout ", (string)timeout.Element("text"));

            // An HTTP server that answers 404 here, as it serves another path only.
            HttpListener other = new HttpListener();
            int otherPort = FreePort();
            other.Prefixes.Add("http://localhost:" + otherPort + "/other/");
            other.Start();
            // 404 is neither 401 nor a success status, so NaServer throws NaProtocolException.
            XElement protocol = RunSensor("-Port=" + otherPort);
            other.Close();
            Assert.Equal("Protocol Error", (string)protocol.Element("text"));

            EditState("aggr-spare-get-iter", "aggr-spare-get-iter-gone");
            XElement apiFailed = RunSensor();
            Assert.Equal("API failed", (string)apiFailed.Element("text"));
            Assert.All(new[] { timeout, protocol, apiFailed }, prtg => Assert.Equal("1", (string)prtg.Element("error")));
        }
    }
}
