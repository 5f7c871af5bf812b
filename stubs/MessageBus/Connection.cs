// Stand-in for the maker's message-bus client (Torvonix.MessageBus): an in-process connection
// whose Connect raises Connected, as a connect or reconnect to the bus would.
namespace Torvonix.MessageBus
{
    /// <summary>
    /// Connection class
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Handler for a connect or reconnect
        /// </summary>
        public delegate void ConnectHandler();

        /// <summary>
        /// Raised on each connect or reconnect
        /// </summary>
        public event ConnectHandler Connected;

        /// <summary>
        /// Connects, raising Connected
        /// </summary>
        public void Connect()
        {
            this.Connected?.Invoke();
        }
    }
}
