// Stand-in for Windows.Devices.Enumeration: the device interfaces of the attached stand-in readers,
// selected by their AQS selector strings, and watchers that report readers attached and removed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Stubs;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        DeviceInterface,
        AssociationEndpoint
    }

    public enum DeviceWatcherStatus
    {
        Created,
        Started,
        Stopped
    }

    public enum DevicePairingResultStatus
    {
        Paired,
        AlreadyPaired,
        Failed
    }

    public sealed class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceInformationPairing
    {
        readonly StandInReader reader;

        internal DeviceInformationPairing(StandInReader reader)
        {
            this.reader = reader;
        }

        public IAsyncOperation<DevicePairingResult> PairAsync()
        {
            // Never gives Failed, which the Windows pairing can.
            DevicePairingResultStatus status = reader.pair() ? DevicePairingResultStatus.Paired : DevicePairingResultStatus.AlreadyPaired;
            return new AsyncOperation<DevicePairingResult>(new DevicePairingResult { Status = status });
        }
    }

    public sealed class DeviceInformation
    {
        internal readonly StandInReader reader;

        internal DeviceInformation(string id, string name, Dictionary<string, object> properties, StandInReader reader)
        {
            Id = id;
            Name = name;
            Properties = properties;
            Pairing = new DeviceInformationPairing(reader);
            this.reader = reader;
        }

        public string Id { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
        public DeviceInformationPairing Pairing { get; }

        public static DeviceWatcher CreateWatcher(string aqsFilter)
        {
            return new DeviceWatcher(aqsFilter);
        }

        /// <summary>
        /// Ignores additionalProperties and kind, which the Windows class uses to choose what the
        /// watcher reports.
        /// </summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            return new DeviceWatcher(aqsFilter);
        }

        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            return new AsyncOperation<DeviceInformationCollection>(new DeviceInformationCollection(Bus.find(aqsFilter)));
        }

        /// <summary>
        /// The terms of an AQS filter as the selectors write it: "Name:=value" joined by AND.
        /// </summary>
        internal static Dictionary<string, object> terms(string aqsFilter)
        {
            Dictionary<string, object> terms = new Dictionary<string, object>();
            foreach (string term in aqsFilter.Replace("(", "").Replace(")", "").Split(" AND "))
            {
                string[] pair = term.Split(":=");
                terms[pair[0].Trim()] = pair[1].Trim().Trim('"');
            }
            return terms;
        }

        internal bool matches(string aqsFilter)
        {
            object value;
            return terms(aqsFilter).All(term => Properties.TryGetValue(term.Key, out value) && string.Equals(value.ToString(), term.Value.ToString(), StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    public sealed class DeviceInformationCollection : IReadOnlyList<DeviceInformation>
    {
        readonly List<DeviceInformation> devices;

        internal DeviceInformationCollection(List<DeviceInformation> devices)
        {
            this.devices = devices;
        }

        public DeviceInformation this[int index]
        {
            get { return devices[index]; }
        }

        public int Count
        {
            get { return devices.Count; }
        }

        public IEnumerator<DeviceInformation> GetEnumerator()
        {
            return devices.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return devices.GetEnumerator();
        }
    }

    public sealed class DeviceWatcher
    {
        internal readonly string filter;

        internal DeviceWatcher(string filter)
        {
            this.filter = filter;
        }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

        public DeviceWatcherStatus Status { get; private set; }

        /// <summary>
        /// Reports each matching device present now, then those attached later.
        /// </summary>
        public void Start()
        {
            // Reports present devices synchronously, before Start returns, and raises no
            // EnumerationCompleted event, unlike Windows, which reports them asynchronously.
            Status = DeviceWatcherStatus.Started;
            foreach (DeviceInformation device in Bus.watch(this)) added(device);
        }

        public void Stop()
        {
            // Goes straight to Stopped, with no Stopping state or Stopped event, unlike Windows.
            Status = DeviceWatcherStatus.Stopped;
            Bus.unwatch(this);
        }

        internal void added(DeviceInformation device)
        {
            if (Added != null) Added(this, device);
        }

        internal void removed(DeviceInformation device)
        {
            if (Removed != null) Removed(this, new DeviceInformationUpdate { Id = device.Id });
        }
    }

    /// <summary>
    /// The device interfaces present now and the running watchers.
    /// </summary>
    internal static class Bus
    {
        static readonly List<DeviceInformation> devices = new List<DeviceInformation>();
        static readonly List<DeviceWatcher> watchers = new List<DeviceWatcher>();

        internal static List<DeviceInformation> find(string aqsFilter)
        {
            lock (devices) return devices.Where(d => d.matches(aqsFilter)).ToList();
        }

        internal static DeviceInformation byId(string id)
        {
            lock (devices) return devices.FirstOrDefault(d => d.Id == id);
        }

        internal static List<DeviceInformation> watch(DeviceWatcher watcher)
        {
            lock (devices)
            {
                watchers.Add(watcher);
                return devices.Where(d => d.matches(watcher.filter)).ToList();
            }
        }

        internal static void unwatch(DeviceWatcher watcher)
        {
            lock (devices) watchers.Remove(watcher);
        }

        internal static void add(DeviceInformation device)
        {
            List<DeviceWatcher> matching;
            lock (devices)
            {
                devices.Add(device);
                matching = watchers.Where(w => device.matches(w.filter)).ToList();
            }
            foreach (DeviceWatcher watcher in matching) watcher.added(device);
        }

        internal static void remove(StandInReader reader)
        {
            List<DeviceInformation> gone;
            List<DeviceWatcher> running;
            lock (devices)
            {
                gone = devices.Where(d => d.reader == reader).ToList();
                devices.RemoveAll(d => d.reader == reader);
                running = watchers.ToList();
            }
            foreach (DeviceInformation device in gone)
            {
                foreach (DeviceWatcher watcher in running.Where(w => device.matches(w.filter))) watcher.removed(device);
            }
        }
    }
}
