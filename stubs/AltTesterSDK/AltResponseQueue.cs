// Stand-in for the engine scripts' driver SDK's response queue: hands actions from any thread to the thread calling Cycle.
using System.Collections.Generic;

namespace AltTester.AltTesterSDK.Driver
{
    public delegate void SendResponse();

    public class AltResponseQueue
    {
        private readonly List<SendResponse> pending = new List<SendResponse>();

        public void ScheduleResponse(SendResponse response)
        {
            lock (pending)
            {
                pending.Add(response);
            }
        }

        /// <summary>Runs, in order, the actions scheduled before this call; an action that throws leaves the rest for the next cycle.</summary>
        public void Cycle()
        {
            List<SendResponse> batch;
            lock (pending)
            {
                batch = new List<SendResponse>(pending);
                pending.Clear();
            }
            int done = 0;
            try
            {
                for (; done < batch.Count; done++)
                {
                    batch[done]?.Invoke();
                }
            }
            finally
            {
                if (done + 1 < batch.Count)
                {
                    lock (pending)
                    {
                        pending.InsertRange(0, batch.GetRange(done + 1, batch.Count - done - 1));
                    }
                }
            }
        }
    }
}
