/*
 * Hooks the private OnSourceEvent by reflection onto the source's event named by eventName, and
 * raises Elapsed from a one-shot timer. Each source event marks a pass as pending and rearms the
 * timer for what is left of the interval since the last raise. The timer callback clears the mark
 * and stamps the time under the same lock. Dispose unhooks the handler before disposing the timer.
 */
namespace Plugin.SEM.Model.Services
{
    using System;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Passes on a source's event at most once an interval: the first occurrence at once, later
    /// ones once at the end of the interval in which they came.
    /// </summary>
    public class RateLimiter : IDisposable
    {
        private readonly TimeSpan interval;
        private readonly object source;
        private readonly EventInfo sourceEvent;
        private readonly Delegate handler;
        private readonly Timer timer;
        private readonly object locker = new object();
        /// <summary>
        /// With MinValue the first computed wait is negative, so the first source event arms the
        /// timer with zero delay.
        /// </summary>
        private DateTime lastElapsed = DateTime.MinValue;
        private bool pending;

        public RateLimiter(TimeSpan interval, string eventName, object source)
        {
            this.interval = interval;
            this.source = source;
            timer = new Timer(_ => RaiseIfPending());
            sourceEvent = source.GetType().GetEvent(eventName);
            handler = Delegate.CreateDelegate(sourceEvent.EventHandlerType, this, typeof(RateLimiter).GetMethod(nameof(OnSourceEvent), BindingFlags.NonPublic | BindingFlags.Instance));
            sourceEvent.AddEventHandler(source, handler);
        }

        public event EventHandler Elapsed;

        private void OnSourceEvent(object sender, EventArgs e)
        {
            lock (locker)
            {
                pending = true;
                // Example: with an interval of 1 s and the last raise at 10.0 s, an event at 10.3
                // s gives a wait of 0.7 s; more events before 11.0 s rearm the timer for the same
                // end time.
                var wait = lastElapsed + interval - DateTime.Now;
                timer.Change(wait > TimeSpan.Zero ? wait : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
            }
        }

        private void RaiseIfPending()
        {
            lock (locker)
            {
                if (!pending)
                {
                    return;
                }
                pending = false;
                lastElapsed = DateTime.Now;
            }
            Elapsed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            sourceEvent.RemoveEventHandler(source, handler);
            timer.Dispose();
        }
    }
}
