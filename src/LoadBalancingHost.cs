namespace Torvonix.LoadBalancing
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// LoadBalancingHost class
    /// </summary>
    public class LoadBalancingHost
    {
        #region Properties

        /// <summary>
        /// Gets or sets the id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the endpoints
        /// </summary>
        public Dictionary<string, string> Endpoints { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether is the host enabled
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Gets or sets the weight
        /// </summary>
        public int Weight { get; set; }

        /// <summary>
        /// Gets or sets the created by
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the created on
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the modified by
        /// </summary>
        public string ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the modified on
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the last operation history sequence
        /// </summary>
        public string LastOperationHistorySeq { get; set; }

        /// <summary>
        /// Gets or sets the last service history Id
        /// </summary>
        public string LastServiceHistoryId { get; set; }

        #endregion

        /// <summary>
        /// Gets or sets the tenant
        /// </summary>
        public string Tenant { get; set; }
    }
}
