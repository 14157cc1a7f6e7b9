using System;
using System.Collections.Generic;
using Siemens.Common.UI;

namespace Siemens.Common
{
    /// <summary>
    /// A message handed from a publisher to the subscribers of its type.
    /// </summary>
    public interface IMediatorMessage
    {
    }

    /// <summary>
    /// Hands each published message to the subscribers of its exact type.
    /// </summary>
    public static class Mediator
    {
        #region Fields (2)

        private static readonly Dictionary<Type, List<ISubscriber>> m_Subscribers = new Dictionary<Type, List<ISubscriber>>();
        private static readonly object syncObject = new object();

        #endregion Fields

        #region Methods (3)

        public static void Subscribe(ISubscriber subscriber, Type messageType)
        {
            lock (syncObject)
            {
                List<ISubscriber> list;
                if (!m_Subscribers.TryGetValue(messageType, out list))
                    m_Subscribers[messageType] = list = new List<ISubscriber>();
                if (!list.Contains(subscriber))
                    list.Add(subscriber);
            }
        }

        public static void Unsubscribe(ISubscriber subscriber, Type messageType)
        {
            lock (syncObject)
            {
                List<ISubscriber> list;
                if (m_Subscribers.TryGetValue(messageType, out list))
                    list.Remove(subscriber);
            }
        }

        /// <summary>
        /// Calls ReceiveMessage of every subscriber of the message's type, on the caller's thread.
        /// </summary>
        public static void Publish(IMediatorMessage message)
        {
            ISubscriber[] receivers;
            lock (syncObject)
            {
                List<ISubscriber> list;
                if (!m_Subscribers.TryGetValue(message.GetType(), out list))
                    return;
                // A copy: a receiver may subscribe or unsubscribe while it handles the message.
                receivers = list.ToArray();
            }
            foreach (ISubscriber receiver in receivers)
                receiver.ReceiveMessage(message);
        }

        #endregion Methods
    }
}
