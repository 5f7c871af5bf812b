namespace Torvonix.LoadBalancing.Example
{
    using System;
    using Torvonix.MessageBus.Client;
    using Torvonix.MessageBus.Client.Configs;

    /// <summary>
    /// The library's example: loads a tenant's table from the registry and prints eight endpoints
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example
        /// </summary>
        /// <param name="args">registry address, registry port and tenant</param>
        public static void Main(string[] args)
        {
            Transport transport = new Transport();
            transport.ExceptionReported += message => Console.WriteLine("Exception: " + message);
            transport.InformationReported += message => Console.WriteLine("Information: " + message);

            LoadBalancerConfig config = new LoadBalancerConfig { Address = args[0], Port = int.Parse(args[1]) };
            LoadBalancer loadBalancer = new LoadBalancer(config, args[2], LoadBalancer.EndpointType.WebApi, LoadBalancer.EndpointProtocol.Http);
            loadBalancer.SetTransport(transport);
            loadBalancer.Start(() => Console.WriteLine("LoadBalancing table loaded"), null).Wait();

            for (int i = 0; i < 8; i++)
            {
                Console.WriteLine(loadBalancer.GetNextEndpoint());
            }
        }
    }
}
