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
        /// <param name="next">next endpoint</param>
        /// <returns>LoadBalanced endpoint</returns>
        string GetNextEndpoint(string next);

        /// <summary>
        /// Gets the next endpoint
        /// </summary>
        /// <returns>LoadBalanced endpoint</returns>
        string GetNextEndpoint();

        #endregion
    }
}
