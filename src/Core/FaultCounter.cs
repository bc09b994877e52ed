using System.Collections.Generic;

namespace PeldeBex.Core
{
    /// <summary>
    /// Answers true once <c>limit</c> faults fall within <c>windowSeconds</c> of each other.
    /// </summary>
    internal sealed class FaultCounter
    {
        private readonly int _limit;
        private readonly float _window;
        private readonly Queue<float> _times = new Queue<float>();

        public FaultCounter(int limit, float windowSeconds)
        {
            _limit = limit;
            _window = windowSeconds;
        }

        public bool Record(float now)
        {
            _times.Enqueue(now);
            // Faults older than the window no longer count.
            while (now - _times.Peek() > _window) _times.Dequeue();
            return _times.Count >= _limit;
        }
    }
}
