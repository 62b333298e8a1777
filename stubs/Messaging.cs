// Stand-in for the host's messages between its views (Maps.Plugins.ViewModels.Messaging): a
// message published goes to every subscriber at once.
using System;
using System.Collections.Generic;
using Maps.Plugins.ViewModels.Messaging;

namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IEventAggregator
    {
        void PublishOnUIThread(object message);
    }

    /// <summary>Whether the main tabs show the atlas state.</summary>
    public class MainTabControlViewModelStatusChanged
    {
        public MainTabControlViewModelStatusChanged(bool isAtlas)
        {
            IsAtlas = isAtlas;
        }

        public bool IsAtlas { get; }
    }
}

namespace Maps.Host
{
    public class EventAggregator : IEventAggregator
    {
        readonly List<Action<object>> subscribers = new List<Action<object>>();

        /// <summary>The host's views follow the messages.</summary>
        public void Subscribe(Action<object> subscriber) => subscribers.Add(subscriber);

        public void PublishOnUIThread(object message) => subscribers.ForEach(s => s(message));
    }
}
