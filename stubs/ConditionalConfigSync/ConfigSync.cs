// Replacement for the ConditionalConfigSync library: a mod's synced settings and values. A process
// is its own source of truth until it receives a server's values (ReceiveInitialSync, what the
// network hands a joining client); from then on the server's values are the ones in force.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    public sealed class ConfigSync
    {
        readonly Dictionary<string, Action<object>> receivers = new Dictionary<string, Action<object>>();
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }
        public bool IsSourceOfTruth { get; private set; } = true;
        public bool InitialSyncDone { get; private set; }
        public ConfigSync(string name) { }
        public void AddConfigEntry<T>(ConfigEntry<T> entry) { Register(entry.Definition.Section + "/" + entry.Definition.Key, value => entry.Value = (T)value); }
        /// <summary>The entry that decides whether only administrators may change the others.</summary>
        public void AddLockingConfigEntry<T>(ConfigEntry<T> entry) { AddConfigEntry(entry); }
        internal void Register(string identifier, Action<object> receive) { receivers.Add(identifier, receive); }
        /// <summary>Applies a server's values, by "Section/Key" for settings and by identifier for synced values.</summary>
        public void ReceiveInitialSync(IDictionary<string, object> values)
        {
            IsSourceOfTruth = false;
            foreach (var value in values) if (receivers.TryGetValue(value.Key, out var receive)) receive(value.Value);
            InitialSyncDone = true;
        }
    }

    public sealed class CustomSyncedValue<T>
    {
        readonly ConfigSync sync;
        T value;
        public event Action ValueChanged;
        public CustomSyncedValue(ConfigSync sync, string identifier, T value = default)
        {
            this.sync = sync; this.value = value;
            sync.Register(identifier, received => Value = (T)received);
        }
        /// <summary>ValueChanged is raised when the value changes.</summary>
        public T Value
        {
            get { return value; }
            set { if (EqualityComparer<T>.Default.Equals(this.value, value)) return; this.value = value; ValueChanged?.Invoke(); }
        }
        /// <summary>Only the source of truth assigns, and only a different value.</summary>
        public void AssignLocalValueIfChanged(T value) { if (sync.IsSourceOfTruth) Value = value; }
    }
}
