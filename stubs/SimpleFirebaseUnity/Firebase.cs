// Stand-in for SimpleFirebaseUnity and the Firebase Realtime Database server, not either of them: a
// working replacement on a JSON file, with only the members that the game's code calls. The database of a
// host is the file <host>.json in the folder of the setting FIREBASE_DATABASE_DIR, else the working
// directory; no file is an empty database. Requests complete on a later frame, through the engine's loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;

namespace SimpleFirebaseUnity
{
    public class Firebase
    {
        // the server refuses a string over 10 MB; a write of more than that is refused here
        const int MaxWrite = 10 * 1024 * 1024;
        readonly string host;
        readonly string path;

        public event Action<Firebase, DataSnapshot> OnGetSuccess, OnSetSuccess;
        public event Action<Firebase, FirebaseError> OnGetFailed, OnSetFailed;
        // the game hooks these on the root; it sends no update or push, so nothing raises them
        public event Action<Firebase, DataSnapshot> OnUpdateSuccess, OnPushSuccess;
        public event Action<Firebase, FirebaseError> OnUpdateFailed, OnPushFailed;

        Firebase(string host, string path)
        {
            this.host = host;
            this.path = path;
        }

        public static Firebase CreateNew(string host, string credential) => new Firebase(host, "");

        // the node at that path (it may hold slashes) below this one
        public Firebase Child(string childPath) => new Firebase(host, path == "" ? childPath : path + "/" + childPath);

        public Firebase Child(string childPath, bool isNew) => Child(childPath);

        // writes the value; raises OnSetSuccess or OnSetFailed
        public void SetValue(object value) => new FirebaseQueue().Add(() => Set(value));

        internal void Get(FirebaseParam param) =>
            Request(() => param.Apply(Find(Load())), s => OnGetSuccess?.Invoke(this, s), e => OnGetFailed?.Invoke(this, e));

        internal void Set(object value) =>
            Request(() => Write(value), s => OnSetSuccess?.Invoke(this, s), e => OnSetFailed?.Invoke(this, e));

        internal void Delete() => Request(() => Write(null), s => { }, e => { });

        // the database's own errors fail the request; the handlers run outside
        void Request(Func<JsonNode> work, Action<DataSnapshot> success, Action<FirebaseError> failed)
        {
            JsonNode node;
            try
            {
                node = work();
            }
            catch (Exception ex)
            {
                failed(new FirebaseError(ex.Message));
                return;
            }
            success(new DataSnapshot(node));
        }

        string FilePath => Path.Combine(Environment.GetEnvironmentVariable("FIREBASE_DATABASE_DIR") ?? Directory.GetCurrentDirectory(), host + ".json");

        string[] Keys => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        JsonNode Load() => File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) : null;

        JsonNode Find(JsonNode node)
        {
            foreach (var key in Keys) node = (node as JsonObject)?[key];
            return node;
        }

        // null removes the node
        JsonNode Write(object value)
        {
            string json = JsonSerializer.Serialize(value);
            if (json.Length > MaxWrite) throw new IOException("Write of " + path + " is too large");
            var root = Load() as JsonObject ?? new JsonObject();
            var node = root;
            var keys = Keys;
            foreach (var key in keys.SkipLast(1))
            {
                if (node[key] is not JsonObject child) node[key] = child = new JsonObject();
                node = child;
            }
            var written = JsonNode.Parse(json);
            if (written == null) node.Remove(keys[^1]);
            else node[keys[^1]] = written;
            File.WriteAllText(FilePath, root.ToJsonString());
            return written;
        }
    }

    // runs its requests in the order added, each on a later frame
    public class FirebaseQueue
    {
        readonly Queue<Action> requests = new Queue<Action>();

        public void AddQueueGet(Firebase node, FirebaseParam param = null) => Add(() => node.Get(param ?? FirebaseParam.Empty));

        public void AddQueueSet(Firebase node, object value) => Add(() => node.Set(value));

        public void AddQueueDelete(Firebase node, FirebaseParam param) => Add(node.Delete);

        internal void Add(Action request)
        {
            requests.Enqueue(request);
            if (requests.Count == 1) EngineLoop.StartRoutine(Run());
        }

        IEnumerator Run()
        {
            while (requests.Count > 0)
            {
                yield return null;
                requests.Peek()();
                requests.Dequeue();
            }
        }
    }

    public record FirebaseParam
    {
        bool shallow;
        int limitToLast;

        public static FirebaseParam Empty => new FirebaseParam();

        // children that are objects come back as true
        public FirebaseParam Shallow() => this with { shallow = true };

        // children are always taken in the order of their keys here
        public FirebaseParam OrderByKey() => this;

        public FirebaseParam LimitToLast(int count) => this with { limitToLast = count };

        internal JsonNode Apply(JsonNode node)
        {
            if (node is not JsonObject children) return node;
            var kept = children.OrderBy(p => p.Key, StringComparer.Ordinal).TakeLast(limitToLast > 0 ? limitToLast : children.Count);
            return new JsonObject(kept.Select(p => KeyValuePair.Create(p.Key,
                shallow && p.Value is JsonObject ? JsonValue.Create(true) : p.Value?.DeepClone())));
        }
    }

    public class DataSnapshot
    {
        readonly object value;

        internal DataSnapshot(JsonNode node)
        {
            RawJson = node?.ToJsonString() ?? "null";
            value = Plain(node);
        }

        public string RawJson { get; }

        public List<string> Keys => value is Dictionary<string, object> children ? children.Keys.ToList() : new List<string>();

        public T Value<T>() => value is T typed ? typed : default;

        // objects as Dictionary<string, object>, whole numbers as long, strings as string
        static object Plain(JsonNode node) => node switch
        {
            JsonObject o => o.ToDictionary(p => p.Key, p => Plain(p.Value)),
            JsonArray a => a.Select(Plain).ToList(),
            JsonValue v when v.TryGetValue(out string s) => s,
            JsonValue v when v.TryGetValue(out long l) => l,
            JsonValue v when v.TryGetValue(out double d) => d,
            JsonValue v => v.GetValue<bool>(),
            _ => null,
        };
    }

    public record FirebaseError(string Message);
}
