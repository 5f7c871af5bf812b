namespace Torvonix.LoadBalancing.Interfaces
{
    using Torvonix.MessageBus.Client;
    using System.Windows.Threading;

    /// <summary>
    /// Interface for LoadBalancer
    /// </summary>
    public interface ILoadBalancer
    {
        #region Methods

        /// <summary>
        /// Gets the next endpoint
        /// </summary>
        /// <param name="initialUri">initial uri</param>
        /// <returns>LoadBalanced endpoint</returns>
        string GetNextEndpoint(string initialUri);

        /// <summary>
        /// Gets the next endpoint
        /// </summary>
        /// <returns>LoadBalanced endpoint</returns>
        string GetNextEndpoint();

        #endregion
    }
}
