/*
 * Stores a tree of named values where each entry is text, a nested node, or a list node keyed by
 * decimal positions. Every adder records the key and value it stored, so GetLastKey and
 * GetLastValue can answer without scanning. Remove drops that record when it deletes that key, and
 * the getters then use the dictionary's last enumerated entry. The typed getters throw on a value
 * of the wrong kind, while the Try forms report only a missing key as false.
 */
using System.Linq;

namespace MetaFOAM
{
    public class Foamonary
    {
        /// <summary>
        /// Key and value of the latest add in either class; null means none is recorded.
        /// </summary>
        protected string? _lastKey;
        protected object? _lastValue;

        public Foamonary() { }

        [Newtonsoft.Json.JsonProperty]
        public Dictionary<string, object> content { get; set; } = new Dictionary<string, object>();

        public int Count()
        {
            return content.Count;
        }

        public void Remove(string key)
        {
            // Forgetting the record here keeps GetLastKey from returning a deleted key.
            if (key == _lastKey)
            {
                _lastKey = null;
                _lastValue = null;
            }
            content.Remove(key);
        }

        public bool ContainsKey(string key)
        {
            return content.ContainsKey(key);
        }

        public string GetLastKey()
        {
            if (_lastKey != null)
            {
                return _lastKey;
            }
            // With no record and an empty dictionary, Enumerable.Last throws
            // InvalidOperationException.
            return content.Keys.Last();
        }

        public object? GetLastValue()
        {
            if (_lastKey != null)
            {
                return _lastValue;
            }
            return content.Values.Last();
        }

        public bool TryGetValue(string key, out object? value)
        {
            return content.TryGetValue(key, out value);
        }

        /// <summary>
        /// A present value that is not a string throws rather than returning false.
        /// </summary>
        public bool TryGetText(string key, out string? value)
        {
            if (content.TryGetValue(key, out object? found))
            {
                if (found is string text)
                {
                    value = text;
                    return true;
                }
                throw new Exception($"Value '{found}' found with key '{key}' is not a string");
            }
            value = null;
            return false;
        }

        public bool TryGetFoamonary(string key, out Foamonary? value)
        {
            if (content.TryGetValue(key, out object? found))
            {
                // Foamist entries also match, since Foamist derives from Foamonary.
                if (found is Foamonary foamonary)
                {
                    value = foamonary;
                    return true;
                }
                throw new Exception($"Value '{found}' found with key '{key}' is not a Foamanary");
            }
            value = null;
            return false;
        }

        public string GetValue(string key)
        {
            if (TryGetText(key, out string? text))
            {
                return text!;
            }
            throw new Exception("Value '" + key + "' was not found");
        }

        public Foamonary GetFoamonary(string key)
        {
            if (TryGetFoamonary(key, out Foamonary? foamonary))
            {
                return foamonary!;
            }
            throw new Exception("Value '" + key + "' was not found");
        }

        public void AddValue(string key, string value)
        {
            // The indexer overwrites an existing key, whereas the Foamist adders throw on one.
            content[key] = value;
            _lastKey = key;
            _lastValue = value;
        }

        public void AddFoamanary(string key, Foamonary foamonary)
        {
            content[key] = foamonary;
            _lastKey = key;
            _lastValue = foamonary;
        }

        public void AddFoamist(string key, Foamist foamist)
        {
            content[key] = foamist;
            _lastKey = key;
            _lastValue = foamist;
        }

        public KeyValuePair<string, object>[] GetArray()
        {
            return content.ToArray();
        }
    }

    /// <summary>
    /// A list node whose keys are the positions "0", "1" and so on. Appends use the current Count
    /// as the key, so after removing "1" from "0", "1", "2" the next append picks "2" and
    /// Dictionary.Add throws ArgumentException.
    /// </summary>
    public class Foamist : Foamonary
    {
        public Foamist() { }

        public void AddValue(string value)
        {
            string key = $"{content.Count}";
            content.Add(key, value);
            _lastKey = key;
            _lastValue = value;
        }

        /// <summary>
        /// Index -1 appends; any other index becomes the key, e.g. 5 gives "5". A one-argument call
        /// binds to the overload above, which needs no default argument.
        /// </summary>
        public void AddValue(string value, int index = -1)
        {
            string key = index == -1 ? $"{content.Count}" : index.ToString();
            content.Add(key, value);
            _lastKey = key;
            _lastValue = value;
        }

        public void AddFoamanary(Foamonary foamanary, int index = -1)
        {
            string key = index == -1 ? $"{content.Count}" : index.ToString();
            content.Add(key, foamanary);
            _lastKey = key;
            _lastValue = foamanary;
        }

        public void AddFoamist(Foamonary foamist, int index = -1)
        {
            string key = index == -1 ? $"{content.Count}" : index.ToString();
            content.Add(key, foamist);
            _lastKey = key;
            _lastValue = foamist;
        }

        /// <summary>
        /// Both a missing key and a non-string value throw.
        /// </summary>
        public string GetValue(int index)
        {
            if (content.TryGetValue(index.ToString(), out object? found))
            {
                if (found is string text)
                {
                    return text;
                }
                throw new Exception($"Value '{found}' found with index '{index}' is not a string");
            }
            throw new Exception($"Index '{index}' was not found");
        }
    }
} //end namespace MetaFOAM
