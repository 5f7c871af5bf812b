// Stand-in for the maker's message-bus client (Torvonix.MessageBus.Messages): a bus message.
namespace Torvonix.MessageBus.Messages
{
    /// <summary>
    /// MbMessage class
    /// </summary>
    public class MbMessage
    {
        /// <summary>
        /// Gets or sets the payload
        /// </summary>
        public string Data { get; set; }
    }
}
