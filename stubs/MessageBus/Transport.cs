// Stand-in for the maker's message-bus client (Torvonix.MessageBus.Client): an in-process bus.
// Publish delivers to the subject's subscribers; the two reports raise events for the owner.
namespace Torvonix.MessageBus.Client
{
    using System;
    using System.Collections.Generic;
    using Torvonix.MessageBus.Messages;

    /// <summary>
    /// Transport class
    /// </summary>
    public class Transport : Connection
    {
        private readonly Dictionary<string, List<Action<string, MbMessage>>> subscribers = new Dictionary<string, List<Action<string, MbMessage>>>();

        /// <summary>
        /// Raised with each exception reported through OnException
        /// </summary>
        public event Action<string> ExceptionReported;

        /// <summary>
        /// Raised with each message reported through OnInformationMessage
        /// </summary>
        public event Action<string> InformationReported;

        /// <summary>
        /// Subscribes a handler to a subject
        /// </summary>
        /// <param name="subject">subject</param>
        /// <param name="handler">handler of the subject and the message</param>
        public void Subscribe(string subject, Action<string, MbMessage> handler)
        {
            lock (this.subscribers)
            {
                if (!this.subscribers.ContainsKey(subject))
                {
                    this.subscribers[subject] = new List<Action<string, MbMessage>>();
                }

                this.subscribers[subject].Add(handler);
            }
        }

        /// <summary>
        /// Publishes data to every handler of the subject
        /// </summary>
        /// <param name="subject">subject</param>
        /// <param name="data">message data</param>
        public void Publish(string subject, string data)
        {
            List<Action<string, MbMessage>> handlers;
            lock (this.subscribers)
            {
                if (!this.subscribers.TryGetValue(subject, out handlers))
                {
                    return;
                }

                handlers = new List<Action<string, MbMessage>>(handlers);
            }

            foreach (Action<string, MbMessage> handler in handlers)
            {
                handler(subject, new MbMessage { Data = data });
            }
        }

        /// <summary>
        /// Reports an exception
        /// </summary>
        /// <param name="message">message</param>
        public void OnException(string message)
        {
            this.ExceptionReported?.Invoke(message);
        }

        /// <summary>
        /// Reports an information message
        /// </summary>
        /// <param name="message">message</param>
        public void OnInformationMessage(string message)
        {
            this.InformationReported?.Invoke(message);
        }
    }
}
