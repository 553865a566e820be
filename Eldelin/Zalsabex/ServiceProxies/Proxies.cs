using System.Collections.Generic;
using System.Threading.Tasks;
using Base;
using Zalsabex.Analytics;

namespace Zalsabex.ServiceProxies.DeviceMapService {
    /// <summary>
    /// The device-map service at baseUrl, else at -servicesurl.
    /// </summary>
    public class Proxy {
        readonly string _baseurl;

        public Proxy(string baseUrl) {
            _baseurl = baseUrl;
        }

        public Task<ServiceResult> SendDeviceMap(JDictionary devicemap) {
            return ServiceResult.PostJson(_baseurl, "devicemap", devicemap);
        }
    }
}

namespace Zalsabex.Analytics {
    /// <summary>
    /// The events service at baseUrl, else at -servicesurl.
    /// </summary>
    public class EventsProxy {
        readonly string _baseurl;

        public EventsProxy(string baseUrl) {
            _baseurl = baseUrl;
        }

        /// <summary>
        /// Sends the events with the channel, the user ids and the super properties of
        /// EventManager.Instance.
        /// </summary>
        public Task<ServiceResult> Push(IEnumerable<JDictionary> events, string channel) {
            var em = EventManager.Instance;
            return ServiceResult.PostJson(_baseurl, "events", new JDictionary {
                { "channel", channel },
                { "user_ids", new JList(em?.UserIds ?? new List<string>()) },
                { "super_properties", em?.GetSuperPropertiesJson() ?? new JDictionary() },
                { "events", new JList(events) },
            });
        }
    }
}
