// Stand-in for SimpleJSON: only the members that the launcher's scripts call. Parsing and writing are
// handed to System.Text.Json. Reading a missing entry gives an empty node; assigning to it creates the
// entry in its parent, an object for a name and an array for an index.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SimpleJSON
{
    public class JSONNode
    {
        private JsonNode node;
        private readonly JSONNode parent;
        private readonly string name;
        private readonly int index;

        private JSONNode(JsonNode node, JSONNode parent, string name, int index)
        {
            this.node = node;
            this.parent = parent;
            this.name = name;
            this.index = index;
        }

        public static JSONNode Parse(string json)
        {
            return new JSONNode(JsonNode.Parse(json), null, null, -1);
        }

        public JSONNode this[string key]
        {
            get { return new JSONNode((node as JsonObject)?[key], this, key, -1); }
            set { this[key].Assign(value.node?.DeepClone()); }
        }

        public JSONNode this[int i]
        {
            get { return new JSONNode(node is JsonArray array && i < array.Count ? array[i] : null, this, null, i); }
        }

        public string Value
        {
            get
            {
                if (node == null)
                    return "";
                return node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();
            }
        }

        public bool AsBool
        {
            // In this stub any text other than true or false gives false, unlike SimpleJSON, which
            // gives true for any non-empty value that does not parse as a bool.
            get { return bool.TryParse(Value, out bool value) && value; }
        }

        public int AsInt
        {
            get { return int.TryParse(Value, out int value) ? value : 0; }
            set { Assign(JsonValue.Create(value)); }
        }

        public IEnumerable<JSONNode> AsArray
        {
            get { return (node as JsonArray ?? new JsonArray()).Select((item, i) => new JSONNode(item, this, null, i)); }
        }

        public int Count
        {
            get { return node is JsonArray array ? array.Count : node is JsonObject obj ? obj.Count : 0; }
        }

        public void Remove(int i)
        {
            (node as JsonArray)?.RemoveAt(i);
        }

        public override string ToString()
        {
            return node?.ToJsonString() ?? "";
        }

        public static implicit operator string(JSONNode n)
        {
            return n?.Value;
        }

        public static implicit operator JSONNode(string s)
        {
            return new JSONNode(JsonValue.Create(s), null, null, -1);
        }

        public static bool operator ==(JSONNode a, string b)
        {
            return ReferenceEquals(a, null) ? b == null : a.Value == b;
        }

        public static bool operator !=(JSONNode a, string b)
        {
            return !(a == b);
        }

        // Puts the value in place of this node, creating the parents that are still missing.
        private void Assign(JsonNode value)
        {
            if (name != null)
            {
                parent.Container(() => new JsonObject())[name] = value;
            }
            else if (parent != null)
            {
                JsonArray array = parent.Container(() => new JsonArray());
                if (index < array.Count)
                    array[index] = value;
                else
                    array.Add(value);
            }
            node = value;
        }

        private T Container<T>(System.Func<T> create) where T : JsonNode
        {
            if (!(node is T))
                Assign(create());
            return (T)node;
        }
    }
}
