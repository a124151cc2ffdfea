namespace VolumetricExplosionFX.Core
{
    /// <summary>
    /// Remembers which source events already got a blast, by id rather
    /// than by object instance.
    /// </summary>
    public sealed class RecentEvents
    {
        private readonly int[] ids;
        private readonly double[] times;
        private int cursor;

        public RecentEvents(int capacity = 512)
        {
            ids = new int[capacity];
            times = new double[capacity];
            for (int i = 0; i < times.Length; i++)
            {
                // Negative infinity makes empty slots never match, even for id 0, which the zeroed
                // ids array holds.
                times[i] = double.NegativeInfinity;
            }
        }

        /// <summary>
        /// True once per id within two seconds.
        /// </summary>
        public bool Accept(int instanceId, double now)
        {
            // A rejected repeat does not refresh its time, so the two seconds count from the
            // accepted call.
            for (int i = 0; i < ids.Length; i++)
            {
                if (ids[i] == instanceId && now - times[i] < 2.0)
                {
                    return false;
                }
            }
            // Once the buffer is full, the oldest slot is overwritten, and an id pushed out this
            // way is accepted again. Capacity must be at least 1 for the wrap.
            ids[cursor] = instanceId;
            times[cursor] = now;
            cursor = (cursor + 1) % ids.Length;
            return true;
        }
    }
}
