namespace Torvonix.LoadBalancing
{
    using Torvonix.LoadBalancing.Interfaces;
    using Torvonix.MessageBus;
    using Torvonix.MessageBus.Client;
    using Torvonix.MessageBus.Client.Configs;
    using Torvonix.MessageBus.Messages;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;

    /// <summary>
    /// LoadBalancer class
    /// </summary>
    public class LoadBalancer : ILoadBalancer
    {
        #region Enums

        /// <summary>
        /// EndpointType enum
        /// </summary>
        public enum EndpointType
        {
            /// <summary>
            /// Wcf endpoint
            /// </summary>
            Wcf,
            /// <summary>
            /// WebApi endpoint
            /// </summary>
            WebApi
        }

        /// <summary>
        /// EndpointProtocol enum
        /// </summary>
        public enum EndpointProtocol
        {
            /// <summary>
            /// Http protocol
            /// </summary>
            Http,
            /// <summary>
            /// Https protocol
            /// </summary>
            Https
        }

        #endregion

        #region Fields

        private const string InvalidateLoadBalancingCacheSubject = "TORVONIX.LOADBALANCING.INVALIDATE";
        private object lockObject = new object();
        private string m_baseAddress;
        private string m_endpointType;
        private LoadBalancingTable m_loadBalancingTable;
        private List<String> urisToIgnoreOnLoadBalancing;
        private Transport parentTransport;
        private string m_tenantName;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadBalancer"/> class.
        /// </summary>
        /// <param name="loadBalancerConfig">load balancing configuration</param>
        /// <param name="tenantName">tenant name</param>
        /// <param name="endpointType">endpoint type</param>
        /// <param name="endpointProtocol">endpoint protocol</param>
        /// <param name="urisToIgnoreOnLoadBalancing">uris to ignore on load balancing</param>
        public LoadBalancer(LoadBalancerConfig loadBalancerConfig, string tenantName, LoadBalancer.EndpointType endpointType, LoadBalancer.EndpointProtocol endpointProtocol, List<String> urisToIgnoreOnLoadBalancing = null)
        {
            this.m_baseAddress = string.Format("{0}://{1}:{2}", loadBalancerConfig.EnableSsl ? "https" : "http", loadBalancerConfig.Address, loadBalancerConfig.Port);
            // Key that picks each host's address, e.g. WebApi over Https gives "webapi|https". It
            // is lowercased, so the registry's Endpoints keys must be lowercase to match.
            this.m_endpointType = string.Format("{0}|{1}", endpointType, endpointProtocol).ToLower();
            this.urisToIgnoreOnLoadBalancing = urisToIgnoreOnLoadBalancing;
            this.m_tenantName = tenantName;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts the LoadBalancer
        /// </summary>
        /// <param name="thingsToDoAfterInitialize">action to execute after initialize</param>
        /// <param name="guiDispatcher">gui dispatcher</param>
        /// <returns>the task of the first fetch</returns>
        public Task Start(Action thingsToDoAfterInitialize, Dispatcher guiDispatcher)
        {
            // The first fetch runs on a pool thread, not the caller's. The returned task finishes
            // only after the table is loaded or the fetch has failed.
            Task operationTask = new Task(() =>
            {
                this.GetLoadBalancingTable();

                // The callback runs on the UI thread only when a dispatcher is given. Otherwise it
                // runs inline on the pool thread.
                if (guiDispatcher != null && thingsToDoAfterInitialize != null)
                {
                    // BeginInvoke queues the callback and does not wait, so the task can complete
                    // before the callback has run.
                    guiDispatcher.BeginInvoke(thingsToDoAfterInitialize);
                }
                else
                {
                    if (thingsToDoAfterInitialize != null)
                    {
                        thingsToDoAfterInitialize();
                    }
                }
            });

            operationTask.Start();
            return operationTask;
        }

        /// <summary>
        /// Sets the transport
        /// </summary>
        /// <param name="parentTransport">transport</param>
        public void SetTransport(Transport parentTransport)
        {
            this.parentTransport = parentTransport;
            // Every change announced on the bus rebuilds the table without a new HTTP request.
            parentTransport.Subscribe(LoadBalancer.InvalidateLoadBalancingCacheSubject, (sub, msg) =>
            {
                this.OnInvalidateCacheMessage(sub, msg);
            });
            // After each connect or reconnect the table is fetched again, in case announcements
            // were missed while disconnected.
            parentTransport.Connected += new Connection.ConnectHandler(this.ParentTransport_Connected);
        }

        /// <summary>
        /// Executes when parent transport is connected
        /// </summary>
        private void ParentTransport_Connected()
        {
            this.GetLoadBalancingTable();
        }

        /// <summary>
        /// Executes when invalidation is received
        /// </summary>
        /// <param name="subject">message subject</param>
        /// <param name="message">message</param>
        private void OnInvalidateCacheMessage(string subject, MbMessage message)
        {
            try
            {
                // The payload is an object keyed by tenant name, and each value is that tenant's
                // host list.
                JObject response = JsonConvert.DeserializeObject<JObject>(message.Data);
                JToken tenantHosts = null;

                // A message without this tenant still triggers a full fetch, so the pool is not
                // left stale.
                if (response.TryGetValue(this.m_tenantName, out tenantHosts))
                {
                    List<LoadBalancingHost> responseHosts = tenantHosts.ToObject<List<LoadBalancingHost>>();

                    List<int> weights;
                    List<string> endpoints = ParseResults(responseHosts, out weights);
                    this.UpdateLoadBalancingTable(endpoints, weights);
                }
                else
                {
                    //this tenant isn't in the list of hosts, so we'll just request the list again, just to be sure...
                    this.GetLoadBalancingTable();
                }
            }
            catch
            {
                // Any malformed payload falls back to asking the registry directly.
                this.GetLoadBalancingTable();
            }
        }

        /// <summary>
        /// Gets the next endpoint without specifying initial uri
        /// </summary>
        /// <returns>the endpoint</returns>
        public string GetNextEndpoint()
        {
            return GetNextEndpoint(string.Empty);
        }

        /// <summary>
        /// Gets the next endpoint
        /// </summary>
        /// <param name="initialUri">initial uri</param>
        /// <returns>the endpoint</returns>
        public string GetNextEndpoint(string initialUri)
        {
            // Load balancing is skipped only when the lowercased URI is in the ignore list.
            // Entries in that list must therefore be lowercase.
            if (string.IsNullOrWhiteSpace(initialUri)
                || this.urisToIgnoreOnLoadBalancing == null
                || this.urisToIgnoreOnLoadBalancing.Count == 0
                || !this.urisToIgnoreOnLoadBalancing.Contains(initialUri.ToLower()))
            {
                lock (this.lockObject)
                {
                    if (this.m_loadBalancingTable == null)
                    {
                        // Returns null until the first fetch has produced a table.
                        return null;
                    }

                    return this.m_loadBalancingTable.GetNextEndpoint();
                }
            }
            else
            {
                return initialUri.Substring(0, initialUri.IndexOf("/Services/", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Gets the load balancer Table
        /// </summary>
        public void GetLoadBalancingTable()
        {
            // The ticks value makes every URL unique, so no cache between here and the registry
            // can serve an old host list.
            Uri address = new Uri(string.Format("{0}/api/hosts?tenant={1}&isenabled=true&date={2}", this.m_baseAddress, this.m_tenantName, DateTime.Now.Ticks));
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(address);
            // The event makes this method synchronous. Callers such as Start and the connect
            // handler continue only after the table is replaced or the error is reported or thrown.
            ManualResetEvent responseHandled = new ManualResetEvent(false);
            Exception failure = null;

            request.BeginGetResponse(
                (IAsyncResult ar) =>
                {
                    try
                    {
                        // Closing the stream releases the response and its connection.
                        using (Stream result = request.EndGetResponse(ar).GetResponseStream())
                        {
                            List<int> weights;
                            List<string> endpoints = ParseResults(result, out weights);
                            this.UpdateLoadBalancingTable(endpoints, weights);
                        }
                    }
                    catch (Exception exception)
                    {
                        if (this.parentTransport != null)
                        {
                            this.parentTransport.OnException(exception.Message);
                        }
                        else
                        {
                            // Thrown to the caller after WaitOne: thrown here, on a pool thread, it
                            // would end the process.
                            failure = exception;
                        }
                    }
                    finally
                    {
                        // Set in finally so that WaitOne returns even when the request or parsing
                        // fails.
                        responseHandled.Set();
                    }
                },
                request);

            responseHandled.WaitOne();
            if (failure != null)
            {
                throw failure;
            }
        }

        /// <summary>
        /// Updates the load balancing table
        /// </summary>
        /// <param name="endpoints">endpoints</param>
        /// <param name="weights">weights</param>
        private void UpdateLoadBalancingTable(List<string> endpoints, List<int> weights)
        {
            if (this.parentTransport != null)
            {
                this.parentTransport.OnInformationMessage(string.Format("LoadBalancing table updated with {0} hosts:", endpoints.Count));

                foreach (string item in endpoints)
                {
                    this.parentTransport.OnInformationMessage(item);
                }
            }

            // A fresh table is built on every update, so the rotation position and current weight
            // restart with the new host list.
            LoadBalancingTable newTable = new LoadBalancingTable(endpoints, weights);

            lock (this)
            {
                // Replacing the reference swaps the whole table at once. A caller that is
                // mid-rotation keeps using the old instance.
                this.m_loadBalancingTable = newTable;
            }
        }

        /// <summary>
        /// Parses the results
        /// </summary>
        /// <param name="result">result</param>
        /// <param name="weights">weights</param>
        /// <returns>a list of endpoints</returns>
        private List<string> ParseResults(Stream result, out List<int> weights)
        {
            StreamReader sr = new StreamReader(result, Encoding.UTF8);
            string json = sr.ReadToEnd();
            List<LoadBalancingHost> responseHosts = JsonConvert.DeserializeObject<List<LoadBalancingHost>>(json);

            return ParseResults(responseHosts, out weights);
        }

        /// <summary>
        /// Parses the results
        /// </summary>
        /// <param name="hosts">load balancing hosts</param>
        /// <param name="weights">weights</param>
        private List<string> ParseResults(List<LoadBalancingHost> hosts, out List<int> weights)
        {
            List<string> endpoints = new List<string>();
            weights = new List<int>();

            foreach (LoadBalancingHost host in hosts)
            {
                string endpoint = null;
                // Hosts without the wanted endpoint kind are dropped from the pool, not given a
                // placeholder. With a transport they are only reported; without one, the whole
                // update fails.
                if (host.Endpoints.TryGetValue(this.m_endpointType, out endpoint))
                {
                    endpoints.Add(endpoint);

                    // Weights of zero or less count as 1. This keeps every listed host in rotation
                    // and keeps the divisor used by the table above zero.
                    weights.Add((host.Weight <= 0) ? 1 : host.Weight);
                }
                else
                {
                    string message = string.Format("Host '{0}' doesn't support endpointType '{1}'", host.Id, this.m_endpointType);
                    if (this.parentTransport != null)
                    {
                        this.parentTransport.OnInformationMessage(message);
                    }
                    else
                    {
                        throw new Exception(message);
                    }
                }
            }
            return endpoints;
        }

        #endregion
    }
}
