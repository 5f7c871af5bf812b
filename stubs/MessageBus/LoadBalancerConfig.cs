// Stand-in for the maker's message-bus client (Torvonix.MessageBus.Client.Configs): where the
// host registry is.
namespace Torvonix.MessageBus.Client.Configs
{
    /// <summary>
    /// LoadBalancerConfig class
    /// </summary>
    public class LoadBalancerConfig
    {
        /// <summary>
        /// Gets or sets the registry's address
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// Gets or sets the registry's port
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the registry is reached over https
        /// </summary>
        public bool EnableSsl { get; set; }
    }
}
