/*
 * Collects tracking events in one process-wide queue and posts them to the tracking endpoint on a
 * background task. AddTracker stamps each event with its category, the instance id set by Config
 * and the UTC time. SendTracker takes the whole queue only while TrackingStatusChanged last
 * reported true. It puts a failed batch back at the front, ahead of newer events. The queue lock
 * covers adds, the flush and the reinsert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AltTesterDesktop.Networking;
using Newtonsoft.Json;

namespace Tracking
{
    /// <summary>
    /// Queues tracking events and posts the queue to the back end once tracking is turned on;
    /// until then, and when a post fails, the events stay queued.
    /// </summary>
    public class Tracker
    {
        public static Tracker Instance { get; } = new Tracker();

        private readonly List<Dictionary<string, string>> queue = new List<Dictionary<string, string>>();
        private string instanceId = "";
        private bool trackingEnabled;

        private Tracker()
        {
            // Tracking starts off and follows only status changes raised after this singleton is
            // first used.
            UiEvents.Instance.TrackingStatusChanged += enabled => trackingEnabled = enabled;
        }

        public void Config(string instanceId)
        {
            this.instanceId = instanceId;
        }

        public void AddTracker(TrackerCategory category, Details details)
        {
            // These keys are set after the details are copied, so a detail named category,
            // instanceId or time is overwritten.
            var trackingEvent = new Dictionary<string, string>(details.Values)
            {
                ["category"] = category.ToString(),
                ["instanceId"] = instanceId,
                ["time"] = DateTime.UtcNow.ToString("o")
            };
            lock (queue)
            {
                queue.Add(trackingEvent);
            }
        }

        public void SendTracker()
        {
            List<Dictionary<string, string>> events;
            lock (queue)
            {
                if (!trackingEnabled || queue.Count == 0)
                {
                    return;
                }
                // Copying and clearing under one lock sends an event added during the post in the
                // next batch, not twice.
                events = queue.ToList();
                queue.Clear();
            }
            Task.Run(async () =>
            {
                var content = new StringContent(JsonConvert.SerializeObject(events), Encoding.UTF8, "application/json");
                var response = await NetworkController.Post(NetworkController.ALTTESTERDOTCOM + "/tracking", content, 1, 30000);
                if (!response.IsSuccessStatusCode)
                {
                    lock (queue)
                    {
                        queue.InsertRange(0, events);
                    }
                }
            });
        }
    }

    /// <summary>
    /// The details of one event, given as "key=value" texts.
    /// </summary>
    public class Details
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public Details(params string[] keyValues)
        {
            foreach (string keyValue in keyValues)
            {
                int separator = keyValue.IndexOf('=');
                // Only the first '=' splits, so "a=b=c" gives a with b=c; "flag" gives flag with
                // an empty value; a repeated key keeps its last value.
                Values[separator < 0 ? keyValue : keyValue.Substring(0, separator)] = separator < 0 ? "" : keyValue.Substring(separator + 1);
            }
        }
    }
}
