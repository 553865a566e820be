/*
 * Records analytics events, user ids, super properties and local state in a LevelDB store, so they
 * survive restarts, and sends pending events to a remote events service in batches. Every record
 * key starts with a one-byte record type, and the constructor rebuilds the in-memory collections
 * from those keys on startup. Reporting an event writes it to disk, adds it to the pending list
 * and restarts a 60-second timer. When that timer fires, or when Flush is called, pending events
 * are sent in chunks of 100 and deleted from the store once they are accepted or dropped. One lock
 * guards the collections and the database writes, and a database error disables the whole manager.
 */
using Base;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Eldelin;

namespace Zalsabex.Analytics {
    public class EventManager : IDisposable {
        private readonly object _lock = new();
        /// <summary>
        /// Holds only the 100 most recently reported events, for GetDebugLog, and is never written
        /// to disk.
        /// </summary>
        private readonly Queue<Event> _recentevents = new();
        private readonly EventsProxy _eventsproxy = new(null);

        /// <summary>
        /// Each new addition replaces the one-shot timer with a fresh one, so a flush runs 60
        /// seconds after the latest report rather than after the first.
        /// </summary>
        private const int DebouncePeriodMs = 60000;

        /// <summary>
        /// These are the leading bytes of every record key. The constructor dispatches on them when
        /// loading, and a key with any other leading byte is skipped.
        /// </summary>
        private const byte REC_EVENT = 1;
        private const byte REC_USERID = 2;
        private const byte REC_SUPERPROPERTY = 3;
        private const byte REC_LOCAL_STATE = 4;

        private readonly LevelDb.Database _db;
        private bool _isdisposed;
        /// <summary>
        /// This is set by a failed open or by a database error, and it is never cleared in this
        /// class. Once it is set, every public method returns early or returns an empty result.
        /// </summary>
        private bool _dbfailed;
        /// <summary>
        /// Holds the highest event sequence number seen. Event keys are the type byte followed by
        /// this number, so new events get keys that come after those already stored.
        /// </summary>
        private long _evseq;

        private Timer _timer;

        /// <summary>
        /// Holds events that are written to disk but not yet sent. Each is paired with its database
        /// key so that it can be deleted after sending.
        /// </summary>
        private List<(byte[] key, Event ev)> _pending = new();
        private HashSet<string> _userids = new();
        private Dictionary<string, PropertyValue> _localstate = new();
        private readonly Dictionary<string, PropertyValue> _superprops = new();
        private string _dbpath;

        public EventManager(string datadir) {
            try {
                // There are two levels of recovery. The inner try loads the existing store and, on
                // any failure, deletes the directory and opens an empty one. The outer try catches
                // a failure of that recovery and disables the manager.
                _dbpath = Path.Combine(datadir, "orbit_v3.db");
                try {
                    _db = new LevelDb.Database(_dbpath);
                    _db.Error += ev_db_error;

                    var nev = 0;
                    _pending = new List<(byte[] key, Event ev)>();
                    foreach (var kv in _db) {
                        if (kv.Key[0] == REC_EVENT) {
                            var o = 1;
                            // Reads the sequence number that follows the type byte. For example,
                            // stored keys with 5 and 9 leave _evseq at 9, so the next reported
                            // event gets 10.
                            _evseq = Math.Max(BinaryHelper.ReadLong(kv.Key, ref o), _evseq);
                            nev++;
                            var off = 0;
                            var ev = new Event(kv.Value.Data, ref off);
                            _pending.Add((kv.Key, ev));
                        } else if (kv.Key[0] == REC_SUPERPROPERTY) {
                            var off = 1;
                            var key = BinaryHelper.ReadString(kv.Key, ref off);
                            var off2 = 0;
                            var pv = new PropertyValue(kv.Value.Data, ref off2);
                            _superprops[key] = pv;
                        } else if (kv.Key[0] == REC_USERID) {
                            var off = 1;
                            var userid = BinaryHelper.ReadString(kv.Key, ref off);
                            _userids.Add(userid);
                        } else if (kv.Key[0] == REC_LOCAL_STATE) {
                            var off = 1;
                            var key = BinaryHelper.ReadString(kv.Key, ref off);
                            var off2 = 0;
                            var pv = new PropertyValue(kv.Value.Data, ref off2);
                            _localstate[key] = pv;
                        }
                    }

                    // Starts the flush timer if any unsent events were loaded, so events left from
                    // a previous run are sent about a minute after startup.
                    OnEventsAdded();
                    Log.WriteTrace($"[orbit] init seq={_evseq}, pending={nev}, spcount={_superprops.Count}, uidcount={_userids.Count}");
                } catch (Exception ex) {
                    Log.WriteWarning($"[orbit] init failed due to {ex.Message}, reiniting");
                    if (_db != null) {
                        try {
                            _db.Dispose();
                        }
                        catch { }
                    }
                    // Removes the whole database directory, which loses every stored event, user
                    // id, super property and local state entry.
                    Directory.Delete(_dbpath, true);
                    _db = new LevelDb.Database(_dbpath);
                    _db.Error += ev_db_error;
                }
            } catch (Exception ex) {
                Log.WriteWarning($"[orbit] init failed again, disabling due to:\n{ex}");
                _dbfailed = true;
            }
        }

        /// <summary>
        /// Raised by the database on error. It disables the manager and deletes the directory, so
        /// nothing stored is kept for later runs.
        /// </summary>
        private void ev_db_error(LevelDb.Database db, Exception e) {
            Log.WriteWarning($"[ae] Analytics stopped, Clearing cache due to error: {e.Message}");
            _dbfailed = true;
            _db.Dispose();
            Directory.Delete(_dbpath, true);
        }

        public void AddUserId(string userid) {
            // A namespace prefix is required. At most one "zalsabex:" id is kept, because a new one
            // replaces the old one.
            if (!userid.Contains(":")) {
                throw new FormatException($"invalid user id: {userid}, must have namespace prefix like 'zalsabex:XXX'");
            }

            lock (_lock) {
                if (_dbfailed || _isdisposed) return;
                if (userid.StartsWith("zalsabex:")) {
                    // The set is copied first because RemoveUserId removes from it during the
                    // loop. RemoveUserId takes the same lock again, which the reentrant lock
                    // allows, and it also deletes that id's record.
                    foreach (var id in _userids.ToList()) {
                        if (id.StartsWith("zalsabex:")) {
                            RemoveUserId(id);
                        }
                    }
                }
                _userids.Add(userid);
                // A user id lives in the key alone, so the stored value is empty.
                _db.Put(PACK(REC_USERID, userid), new byte[0] { });
            }
        }

        public void RemoveUserId(string userid) {
            lock (_lock) {
                if (_dbfailed || _isdisposed) return;
                _userids.Remove(userid);
                _db.Delete(PACK(REC_USERID, userid));
            }
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it without holding the lock.
        /// </summary>
        internal IList<string> UserIds {
            get {
                lock (_lock) {
                    return _userids.ToList();
                }
            }
        }

        /// <summary>
        /// Except when called from the constructor, callers hold the lock here. Disposing the
        /// waiting timer before it fires and starting a new 60-second one-shot timer is what makes
        /// the flush wait for a quiet period.
        /// </summary>
        private void OnEventsAdded() {
            if (_dbfailed || _isdisposed) return;
            if (_pending.Count > 0) {
                _timer?.Dispose();
                _timer = new Timer(_ => FlushCallback(), null, DebouncePeriodMs, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Flush is useful for forcing the event queue to be flushed if network
        /// conditions return without waiting for the flush callback to fire.
        /// It is always safe to call Flush().
        ///
        /// Note that FlushCallback() below is asynchronous, and
        /// therefore this may return before the flush process is complete.
        /// </summary>
        public void Flush() {
            FlushCallback();
        }

        /// <summary>
        /// This is async void, so an exception that escapes outside the per-chunk try is not seen
        /// by Flush or by the timer. The pending list is taken and emptied under the lock, so
        /// events reported while sending wait for the next flush.
        /// </summary>
        private async void FlushCallback() {
            if (_dbfailed || _isdisposed) return;
            List<(byte[] key, Event ev)> events;
            lock (_lock) {
                events = _pending.ToList();
                _pending.Clear();
            }

            // Events older than 30 days are deleted without a send, and the drop is itself
            // reported as an event.
            var threshold = RealTime.UtcNow - TimeSpan.FromDays(30);
            // An event exactly 30 days old also counts as old, because the test is <=. For
            // example, if 20 of 120 events are old, those 20 are deleted and one drop event with
            // event_count 20 is reported.
            var count = events.Count;
            var old = events.Where(x => x.ev.Timestamp <= threshold).ToList();
            events = events.Where(x => x.ev.Timestamp > threshold).ToList();
            // The drop report goes through the static Instance, so it is stored and sent on a
            // later flush like any other event.
            if (events.Count < count) {
                Delete(old);
                // some old events, report whoopsie
                Instance.Report(new Event { Type = "app.events_dropped", Properties = { { "event_count", count - events.Count }, { "reason", "too_old" } } });
            }

            if (events.Count == 0) {
                // nothing left to send, don't bother with network calls
                return;
            }

            // reports come in groups of 100
            foreach (var chunk in events.Partition(100)) { 
                try {
                    // send reports for realsies
                    var r = await _eventsproxy.Push(chunk.Select(x => x.ev.ToJson()), Base.Utils.IsDevEnvironment ? "dev" : "stable");

                    // network hiccups and server errors requeue everything to try again later
                    if (r.Status == Status.NetworkError || r.Status == Status.NetworkTimeout || r.Status == Status.ServiceUnavailable || r.Status == Status.UnexpectedError) {
                        // Retryable statuses put the chunk back into pending and restart the
                        // timer, leaving its stored records in place, so the chunk is tried again
                        // a minute later.
                        lock (_lock) {
                            _pending.AddAll(chunk);
                            OnEventsAdded();
                        }
                        continue;
                    }

                    // delete the sent reports
                    if (r.IsSuccess) {
                        Delete(chunk);
                        continue;
                    }

                    // bogus events, drop them and report an error
                    if (r.Status == Status.InvalidRequest) {
                        // An invalid request is reported and deleted. A chunk whose status matches
                        // none of these branches is neither deleted nor requeued, so its records
                        // stay in the store and load as pending on the next start.
                        Instance.Report(new Event { Type = "app.events_dropped", Properties = { { "event_count", chunk.Count }, { "reason", "http_invalid_request" } } });
                        Delete(chunk);
                    }
                }
                catch (Exception e) {
                    // Any exception while handling a chunk drops that chunk: it is reported with
                    // the exception type and message, deleted, and the loop goes on to the next
                    // chunk.
                    Instance.Report(new Event { Type = "app.events_dropped", Properties = { { "event_count", chunk.Count }, { "reason", "unhandled_exception" }, { "exception_type", e.GetType().FullName }, { "exception_message", e.Message }  } });
                    Delete(chunk);
                }
            }
        }

        /// <summary>
        /// Removes the records of all the given events in one write batch rather than one delete
        /// per key.
        /// </summary>
        private void Delete(List<(Byte[] key, Event ev)> chunks) {
            lock (_lock) {
                if (_dbfailed || _isdisposed) return;
                using var d = new LevelDb.WriteBatch();
                foreach (var chunk in chunks) {
                    d.Delete(chunk.key);
                }
                _db.Write(d);
            }
        }

        private void FlushIfNeeded() {
            if (_dbfailed || _isdisposed) return;
            lock (_lock) {
                if (_isdisposed) throw new ObjectDisposedException("EventManager");
            }
        }

        private void ev_reachability_changed(NetworkReachability reachability) {
            if (_dbfailed || _isdisposed) return;
            lock (_lock) {
                if (_isdisposed) throw new ObjectDisposedException("EventManager");

                FlushIfNeeded();
            }
        }

        /// <summary>
        /// Catches and logs every exception from _Report, so reporting never throws to the caller.
        /// </summary>
        public void Report(params Event[] evs) {
            try {
                _Report(evs);
            } catch (Exception e) {
                Log.WriteWarning($"[ae] report: {e}");
            }
        }
        private void _Report(params Event[] evs) {
            if (_dbfailed || _isdisposed) return;
            foreach (var ev in evs) {
                // If any event type has no dot, the whole call returns before anything is stored,
                // including the events whose types are valid.
                if (!ev.Type.Contains(".")) return;
            }
            lock (_lock) {
                if (_dbfailed || _isdisposed) return;
                if (_isdisposed) throw new ObjectDisposedException("EventManager");

                foreach (var ev in evs) {
                    _recentevents.Enqueue(ev);
                    // Keeps the queue at 100 entries, so the 101st event pushes out the oldest.
                    if (_recentevents.Count > 100) _recentevents.Dequeue();
                }

                // The handlers run while the lock is still held.
                DebugLogChangedEvent.Invoke(h => h(this));

                {
                    using var b = new LevelDb.WriteBatch();
                    foreach (var ev in evs) {
                        using var reck = new MemoryStream();
                        using var recv = new MemoryStream();
                        BinaryHelper.WriteByte(REC_EVENT, reck);
                        // Pre-increment gives each event the next sequence number. The key is the
                        // record type byte followed by that long, and the value is the event's own
                        // serialization.
                        BinaryHelper.WriteLong(++_evseq, reck);
                        ev.WriteTo(recv);
                        var key = reck.ToArray();
                        b.Put(key, recv.ToArray());
                        _pending.Add((key, ev));
                    }
                    // All events from one call are written in a single batch, after each has been
                    // added to _pending.
                    _db.Write(b);
                }

                OnEventsAdded();
            }
        }

        public IList<string> GetDebugLog(int n = 50) {
            lock (_lock) {
                if (_dbfailed || _isdisposed) return EmptyArray<string>.Instance;
                // Returns the newest events first: Reverse walks the queue from the latest event,
                // and Take keeps at most n, which is 50 by default.
                return _recentevents.Reverse().Take(n).Select(x => x.ToString()).ToList();
            }
        }

        /// <summary>
        /// Backs the DebugLogChanged event, which _Report raises on every accepted report.
        /// </summary>
        private CallingThreadEvent<Action<EventManager>> DebugLogChangedEvent;
        public event Action<EventManager> DebugLogChanged {
            add { DebugLogChangedEvent.Add(value); }
            remove { DebugLogChangedEvent.Remove(value); }
        }

        public void RemoveSuperProperty(string name) {
            if (_dbfailed || _isdisposed) return;
            lock (_lock) {
                if (_isdisposed) throw new ObjectDisposedException("EventManager");

                _superprops.Remove(name);
                _db.Delete(PACK(REC_SUPERPROPERTY, name));
            }
        }

        public void SetSuperProperty(string name, PropertyValue value) {
            if (_dbfailed || _isdisposed) return;
            lock (_lock) {
                if (_isdisposed) throw new ObjectDisposedException("EventManager");

                _superprops[name] = value;
                // Stored under the type byte and the name; the constructor reads it back into this
                // same dictionary.
                _db.Put(PACK(REC_SUPERPROPERTY, name), value.ToArray());
            }
        }

        // note - caller should do their own locking
        internal JDictionary GetSuperPropertiesJson() {
            // Each key gets the value's type name appended after a colon. For example, name "plan"
            // with a type that prints as T becomes "plan:T". The method enumerates _superprops
            // without taking the lock.
            var j = new JDictionary();
            if (_superprops != null) {
                foreach (var kvp in _superprops) {
                    // extend key with value type, that's json, amirite?
                    j[kvp.Key + ":" + kvp.Value.Type.ToString()] = kvp.Value.ToJson();
                }
            }
            return j;
        }

        /// <summary>
        /// Builds a record key: the one-byte record type, then the string as BinaryHelper writes
        /// it. This is the layout the constructor reads back starting at offset 1.
        /// </summary>
        private byte[] PACK(byte b, string s) {
            using var ms = new MemoryStream();
            BinaryHelper.WriteByte(b, ms);
            BinaryHelper.WriteString(s, ms);
            return ms.ToArray();
        }

        public void RemoveLocalState(string name) {
            SetLocalState(name, null);
        }

        /// <summary>
        /// A null value deletes the entry.
        /// </summary>
        public void SetLocalState(string name, PropertyValue value) {
            if (_dbfailed || _isdisposed) return;
            lock (_lock) {
                if (_isdisposed) throw new ObjectDisposedException("EventManager");

                if (value is null) {
                    _localstate.Remove(name);
                    _db.Delete(PACK(REC_LOCAL_STATE, name));
                } else {
                    _localstate[name] = value;
                    using var ms = new MemoryStream();
                    // Serialized with WriteTo; the constructor reads it back with the
                    // PropertyValue constructor from offset 0.
                    value.WriteTo(ms);
                    _db.Put(PACK(REC_LOCAL_STATE, name), ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Returns false with a null value when the manager is disabled or disposed, as well as
        /// when the name is absent.
        /// </summary>
        public bool TryGetLocalState(string name, out PropertyValue value) {
            lock (_lock) {
                if (_dbfailed || _isdisposed) {
                    value = null;
                    return false;
                }
                return _localstate.TryGetValue(name, out value);
            }
        }

        /// <summary>
        /// The typed overloads return true whenever the name exists, taking the value through the
        /// matching PropertyValue accessor. On a miss they return false with the type's default
        /// value, such as an empty DateTime.
        /// </summary>
        public bool TryGetLocalState(string name, out DateTime value) {
            if (TryGetLocalState(name, out PropertyValue pv)) {
                value = pv.DateTimeValue;
                return true;
            }
            value = new DateTime();
            return false;
        }

        public bool TryGetLocalState(string name, out bool value) {
            if (TryGetLocalState(name, out PropertyValue pv)) {
                value = pv.BoolValue;
                return true;
            }
            value = false;
            return false;
        }

        public bool TryGetLocalState(string name, out double value) {
            if (TryGetLocalState(name, out PropertyValue pv)) {
                value = pv.DoubleValue;
                return true;
            }
            value = 0;
            return false;
        }

        public bool TryGetLocalState(string name, out int value) {
            if (TryGetLocalState(name, out PropertyValue pv)) {
                value = pv.IntValue;
                return true;
            }
            value = 0;
            return false;
        }

        public bool TryGetLocalState(string name, out string value) {
            if (TryGetLocalState(name, out PropertyValue pv)) {
                value = pv.StringValue;
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Only the first call has any effect; later calls, and the other methods, see _isdisposed.
        /// Exceptions from disposing the database or the timer are swallowed. Unsent events stay in
        /// the store for the next start.
        /// </summary>
        public void Dispose() {
            lock (_lock) {
                if (_isdisposed) return;
                _isdisposed = true;
                try { _db?.Dispose(); } catch { }
                try { _timer?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// The process-wide instance. FlushCallback reports dropped events through it rather than
        /// through the object that is flushing.
        /// </summary>
        public static EventManager Instance { get; set; }
    }
}
