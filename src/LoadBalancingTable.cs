namespace Torvonix.LoadBalancing
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// LoadBalancingTable class
    /// </summary>
    internal class LoadBalancingTable
    {
        #region Fields

        /// <summary>
        /// Guards position and currentWeight, which every call to GetNextEndpoint advances.
        /// </summary>
        private object lockObject = new object();
        /// <summary>
        /// Starts at -1 so the first step lands on 0. That runs the weight reset and sets
        /// currentWeight to the maximum before any host is checked.
        /// </summary>
        private int position = -1;

        private int currentWeight;

        private string[] endpoints;
        private int[] weights;

        private int m_MaxWeight;

        private int m_GreatestCommonDivisor;

        #endregion

        #region Constructors/Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadBalancingTable"/> class.
        /// </summary>
        /// <param name="endpoints">endpoints</param>
        /// <param name="weights">weights</param>
        public LoadBalancingTable(List<string> endpoints, List<int> weights)
        {
            this.endpoints = endpoints.ToArray();
            this.weights = weights.ToArray();

            // Max and Aggregate throw on an empty array, so an empty table leaves both values at
            // 0.
            if (endpoints.Count > 0)
            {
                this.m_MaxWeight = this.weights.Max();

                this.m_GreatestCommonDivisor = GreatestCommonDivisor(this.weights);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Calculates the greatest common divisor of all weights
        /// </summary>
        /// <param name="numbers">weights</param>
        /// <returns>a integer with the greatest common divisor</returns>
        /// <see href="https://stackoverflow.com/questions/15779482/c-sharp-equivalent-to-numpy-gcd-function-using-linq">C# equivalent to Numpy gcd function using linq</see>
        private int GreatestCommonDivisor(int[] numbers)
        {
            // Folds pairwise across all weights, e.g. {4, 2, 6} gives gcd(gcd(4, 2), 6) = 2.
            return numbers.Aggregate(GreatestCommonDivisor);
        }

        /// <summary>
        /// Calculates the greatest common divisor of two numbers
        /// </summary>
        /// <param name="a">first number</param>
        /// <param name="b">second number</param>
        /// <returns>an integer with the greatest common divisor, a if no divisor remains</returns>
        /// <see href="https://stackoverflow.com/questions/15779482/c-sharp-equivalent-to-numpy-gcd-function-using-linq">C# equivalent to Numpy gcd function using linq</see>
        private int GreatestCommonDivisor(int a, int b)
        {
            // Euclid's algorithm, e.g. (4, 6) becomes (6, 4), then (4, 2), then (2, 0), giving 2.
            return b == 0 ? a : this.GreatestCommonDivisor(b, a % b);
        }

        /// <summary>
        /// Gets the next endpoint
        /// </summary>
        /// <returns>next endpoint</returns>
        public string GetNextEndpoint()
        {
            lock (this.lockObject)
            {
                // An empty pool answers null.
                if (this.endpoints.Length == 0)
                {
                    return null;
                }

                // Interleaved weighted round-robin. Each full pass over the hosts lowers the
                // threshold by the common divisor, and a host is returned only while its weight
                // reaches the threshold. With weights A=4, B=2 and C=2 (max 4, gcd 2) the cycle is
                // A, A, B, C, which is the 2:1:1 ratio of the weights.
                do
                {
                    this.position = (this.position + 1) % this.endpoints.Length;
                    if (this.position == 0)
                    {
                        this.currentWeight -= this.m_GreatestCommonDivisor;
                        if (this.currentWeight <= 0)
                        {
                            this.currentWeight = this.m_MaxWeight;
                            // If every weight is 0 no host can ever pass the threshold, so this
                            // returns null instead of looping forever.
                            if (this.currentWeight == 0)
                            {
                                return null;
                            }
                        }
                    }
                }
                while (this.weights[this.position] < this.currentWeight);

                return this.endpoints[this.position];
            }
        }

        /// <summary>
        /// Updates the endpoints
        /// </summary>
        /// <param name="endpoints">endpoints</param>
        public void UpdateEndpoints(List<string> endpoints)
        {
            lock (this.lockObject)
            {
                this.endpoints = endpoints.ToArray();

                // Only the address list is replaced while weights are kept. A host beyond the kept
                // weights gets weight 1, the least a host counts as, so every index has a weight.
                if (this.weights.Length < this.endpoints.Length)
                {
                    this.weights = this.weights.Concat(Enumerable.Repeat(1, this.endpoints.Length - this.weights.Length)).ToArray();
                    this.m_MaxWeight = this.weights.Max();
                    this.m_GreatestCommonDivisor = GreatestCommonDivisor(this.weights);
                }

                // The position is pulled back inside the new length so the next step cannot index
                // past the end.
                if (this.position >= this.endpoints.Length)
                {
                    this.position = 0;
                }
            }
        }

        #endregion
    }
}
