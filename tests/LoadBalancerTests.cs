/*
 * Exercises LoadBalancer against an in-process Transport and, where a test asks for it, the host
 * registry server from Torvonix.HostRegistry serving a temporary copy of hosts.json. Create wires
 * a balancer for tenant alpha to the shared transport and collects its information and exception
 * reports. Tests then feed hosts by publishing on the invalidation subject or through the
 * registry, and read endpoints back with GetNextEndpoint. Dispose stops the registry and deletes
 * the temporary file.
 */
namespace Torvonix.LoadBalancing.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Torvonix.HostRegistry;
    using Torvonix.MessageBus.Client;
    using Torvonix.MessageBus.Client.Configs;
    using Xunit;

    public class LoadBalancerTests : IDisposable
    {
        /// <summary>
        /// Invalidations published on this subject reach the balancer, as every test that calls
        /// Invalidate relies on.
        /// </summary>
        private const string Subject = "TORVONIX.LOADBALANCING.INVALIDATE";
        private readonly Transport transport = new Transport();
        private readonly List<string> reports = new List<string>();
        private readonly List<string> exceptions = new List<string>();
        private readonly string hostsFile = Path.GetTempFileName();
        private HttpListener registry;

        public void Dispose()
        {
            this.registry?.Stop();
            File.Delete(this.hostsFile);
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free loopback port, which is then released; with
        /// no registry started on it, fetches to that port fail.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// With withRegistry the hosts file is served on the chosen port; otherwise nothing listens
        /// there, so any registry fetch fails.
        /// </summary>
        private LoadBalancer Create(bool withRegistry = false, List<string> ignore = null)
        {
            int port = FreePort();
            if (withRegistry)
            {
                // Overwrite is needed because GetTempFileName has already created the empty file.
                File.Copy("hosts.json", this.hostsFile, true);
                this.registry = Program.Start(port, this.hostsFile);
            }

            LoadBalancer loadBalancer = new LoadBalancer(new LoadBalancerConfig { Address = "localhost", Port = port }, "alpha", LoadBalancer.EndpointType.WebApi, LoadBalancer.EndpointProtocol.Http, ignore);
            this.transport.InformationReported += this.reports.Add;
            this.transport.ExceptionReported += this.exceptions.Add;
            loadBalancer.SetTransport(this.transport);
            return loadBalancer;
        }

        /// <summary>
        /// The default key webapi|http matches the WebApi and Http pair the balancer is built with;
        /// another key, as in TableRules, makes the host unsupported.
        /// </summary>
        private static string Host(string id, int weight, string key = "webapi|http")
        {
            return "{\"Id\":\"" + id + "\",\"Tenant\":\"alpha\",\"IsEnabled\":true,\"Weight\":" + weight + ",\"Endpoints\":{\"" + key + "\":\"http://" + id + "\"}}";
        }

        private void Invalidate(params string[] hosts)
        {
            // Hosts are wrapped in an object keyed by tenant alpha; with no hosts this gives an
            // empty alpha array, which TableRules expects to empty the pool.
            this.transport.Publish(Subject, "{\"alpha\":[" + string.Join(",", hosts) + "]}");
        }

        private static string[] Next(LoadBalancer loadBalancer, int count)
        {
            return Enumerable.Range(0, count).Select(i => loadBalancer.GetNextEndpoint()).ToArray();
        }

        [Fact]
        public void InvalidationWithTheTenantBecomesThePoolInWeightedOrder()
        {
            LoadBalancer loadBalancer = this.Create();
            this.Invalidate(Host("a", 4), Host("b", 2), Host("c", 2));

            // Weights 4, 2 and 2 give a, a, b, c, a as the first five picks, with a chosen most
            // often.
            Assert.Equal(new[] { "http://a", "http://a", "http://b", "http://c", "http://a" }, Next(loadBalancer, 5));
            Assert.Empty(this.exceptions);
        }

        [Fact]
        public void IgnoredUrisSkipBalancingAndOthersAreBalanced()
        {
            LoadBalancer loadBalancer = this.Create(ignore: new List<string> { "http://gateway/services/orders" });
            this.Invalidate(Host("a", 1));

            // Ignored URIs match regardless of case and come back as scheme and host only, keeping
            // the caller's casing; other URIs get the pooled endpoint.
            Assert.Equal("http://Gateway", loadBalancer.GetNextEndpoint("http://Gateway/Services/Orders"));
            Assert.Equal("http://gateway", loadBalancer.GetNextEndpoint("http://gateway/services/orders"));
            Assert.Equal("http://a", loadBalancer.GetNextEndpoint("http://gateway/Services/Other"));
            Assert.Equal("http://a", loadBalancer.GetNextEndpoint());
        }

        [Fact]
        public void TableRules()
        {
            LoadBalancer loadBalancer = this.Create();
            Assert.Null(loadBalancer.GetNextEndpoint());

            this.Invalidate(Host("a", 0), Host("b", 2), Host("c", 4, "wcf|http"));
            Assert.Equal(new[] { "Host 'c' doesn't support endpointType 'webapi|http'", "LoadBalancing table updated with 2 hosts:", "http://a", "http://b" }, this.reports);
            // Host a with weight 0 stays in the pool and is still picked once in the first four,
            // between picks of b.
            Assert.Equal(new[] { "http://b", "http://a", "http://b", "http://b" }, Next(loadBalancer, 4));

            this.Invalidate();
            Assert.Null(loadBalancer.GetNextEndpoint());
        }

        [Fact]
        public async Task StartLoadsTheTenantsEnabledHosts()
        {
            LoadBalancer loadBalancer = this.Create(true);
            bool called = false;

            await loadBalancer.Start(() => called = true, null);
            Assert.True(called);
            Assert.Equal(new[] { "http://host-a:8080", "http://host-a:8080", "http://host-b:8080", "http://host-c:8080", "http://host-a:8080" }, Next(loadBalancer, 5));

            // Without a transport a failed fetch faults the returned task, and the callback does not run.
            called = false;
            LoadBalancer unreachable = new LoadBalancer(new LoadBalancerConfig { Address = "localhost", Port = FreePort() }, "alpha", LoadBalancer.EndpointType.WebApi, LoadBalancer.EndpointProtocol.Http);
            await Assert.ThrowsAsync<WebException>(() => unreachable.Start(() => called = true, null));
            Assert.False(called);
        }

        [Fact]
        public void EachRefreshFetchesTheChangedHostsFile()
        {
            LoadBalancer loadBalancer = this.Create(true);
            // Each path, including an invalidation for another tenant and an unparseable message,
            // must refetch before returning, since the next endpoint has to reflect the file just
            // written.
            Action[] refreshes =
            {
                () => this.transport.Publish(Subject, "{\"beta\":[]}"),
                () => this.transport.Publish(Subject, "not json"),
                () => this.transport.Connect(),
                () => loadBalancer.GetLoadBalancingTable(),
            };

            for (int i = 0; i < refreshes.Length; i++)
            {
                File.WriteAllText(this.hostsFile, "[" + Host("new" + i, 1) + "]");
                refreshes[i]();
                Assert.Equal("http://new" + i, loadBalancer.GetNextEndpoint());
            }
        }

        [Fact]
        public void UnreachableRegistryIsReportedAndLeavesNoTable()
        {
            LoadBalancer loadBalancer = this.Create();
            loadBalancer.GetLoadBalancingTable();

            // With a transport set, the failed fetch is reported once through OnException instead
            // of thrown, and no table is kept.
            Assert.Single(this.exceptions);
            Assert.Null(loadBalancer.GetNextEndpoint());
        }
    }
}
