using System;
using System.Threading;

public static class UniqueNumberGenerator
{
    private static long lastTimestamp = 0;
    private static int counter = 0;

    private static readonly object lockObject = new object();

    public static string GenerateUniqueId()
    {
        long result;

        lock (lockObject)
        {
            // Read under the lock, so callers take the milliseconds in the order they enter it.
            long timestamp = GetTimestamp();
            if (timestamp != lastTimestamp)
            {
                lastTimestamp = timestamp;
                counter = 0;
            }
            else
            {
                counter++;
                // On the 65535th call within one millisecond, wait for the next millisecond and
                // restart the counter, so it always fits in 16 bits.
                if (counter >= 65535)
                {
                    Thread.Sleep(1);
                    timestamp = GetTimestamp();
                    lastTimestamp = timestamp;
                    counter = 0;
                }
            }
            // The counter takes the low 16 bits and the whole timestamp sits above them.
            result = (timestamp << 16) | counter;
        }
        return result.ToString("X");
    }

    private static long GetTimestamp()
    {
        // Ticks count 100 ns units, so dividing by 10000 gives milliseconds.
        return DateTime.UtcNow.Ticks / 10000;
    }
}
