/*
 * Describes a single edit to a case file: the file's Address, a key path held as an array of
 * segments, and the new value, with AddToLast passed through to Util.Modify. Modify looks the file
 * up in a DirectoryContainer, turns the key into a dotted string and hands the edit to
 * Util.Modify. A file that is not found yields a message rather than an exception.
 */
namespace MetaFOAM
{
    public class Entry
    {
        /// <summary>
        /// Copies the fields; the EntryKey struct is copied, but its Key array is shared, so
        /// completing one key's segments changes the other's too.
        /// </summary>
        public Entry(Entry toCopy)
        {
            Address = toCopy.Address; Key = toCopy.Key; Value = toCopy.Value; AddToLast = toCopy.AddToLast;
        }
        public Entry(Address address, EntryKey key, string value, bool addtoLast = false)
        {
            Address = address; Key = key; Value = value; AddToLast = addtoLast;
        }

        /// <summary>
        /// Formats with the invariant culture, so 0.25 is stored as "0.25" on every machine and
        /// never as "0,25".
        /// </summary>
        public Entry(Address address, EntryKey key, double value, bool addtoLast = false)
        {
            Address = address; Key = key; Value = value.ToString(System.Globalization.CultureInfo.InvariantCulture); AddToLast = addtoLast;
        }

        /// <summary>
        /// Keeps the Foamonary object itself as Value rather than its text, so Util.Modify receives
        /// a sub-dictionary.
        /// </summary>
        public Entry(Address address, EntryKey key, Foamonary value, bool addtoLast = false)
        {
            Address = address; Key = key; Value = value; AddToLast = addtoLast;
        }
        public Entry(Address address, EntryKey key, Value value, bool addtoLast = false)
        {
            Address = address; Key = key; Value = value.ToString(); AddToLast = addtoLast;
        }
        public Address Address { get; }
        public EntryKey Key { get; }
        public object Value { get; }

        public bool AddToLast { get; }

        public string Modify(DirectoryContainer container)
        {
            string errorMess = string.Empty;
            if (container.TryGetFileContainer(Address, out FileContainer fileContainer, out _, false))
            {
                string key = Key.ToString();
                // List files get a leading " ." on the key, so for key "a.b" Util.Modify receives
                // " .a.b".
                if (fileContainer is ListContainer)
                {
                    key = " ." + key;
                }
                Util.Modify(fileContainer, key, Value, AddToLast, out errorMess);
                return errorMess;
            }
            return ($"File container \"{Address}\" was not found. Entry was be ignored.");
        }

        public override string ToString()
        {
            return $"Entry with address: {Address}; Key to modify: {Key}";
        }
    }
    public struct EntryKey
    {
        /// <summary>
        /// The array constructor keeps the caller's array rather than a copy; in default(EntryKey)
        /// this is null, and then Complete and ToString throw.
        /// </summary>
        public string[] Key;
        public EntryKey(string[] key)
        {
            Key = key;
        }

        public EntryKey(string key0)
        {
            Key = new string[1];
            Key[0] = key0;
        }
        public EntryKey(string key0, string key1)
        {
            Key = new string[2];
            Key[0] = key0;
            Key[1] = key1;
        }
        public EntryKey(string key0, string key1, string key2)
        {
            Key = new string[3];
            Key[0] = key0;
            Key[1] = key1;
            Key[2] = key2;
        }
        public EntryKey(string key0, string key1, string key2, string key3)
        {
            Key = new string[4];
            Key[0] = key0;
            Key[1] = key1;
            Key[2] = key2;
            Key[3] = key3;
        }
        public EntryKey(string key0, string key1, string key2, string key3, string key4)
        {
            Key = new string[5];
            Key[0] = key0;
            Key[1] = key1;
            Key[2] = key2;
            Key[3] = key3;
            Key[4] = key4;
        }

        public EntryKey(string key0, string key1, string key2, string key3, string key4, string key5)
        {
            Key = new string[6];
            Key[0] = key0;
            Key[1] = key1;
            Key[2] = key2;
            Key[3] = key3;
            Key[4] = key4;
            Key[5] = key5;
        }
        /// <summary>
        /// Fills every null or empty segment in place, e.g. ("patch", "", "value") completed with
        /// "inlet" becomes "patch.inlet.value"; filled segments are left as they are.
        /// </summary>
        public void Complete(string toCompleteWith)
        {
            for (int i = 0; i < Key.Length; i++)
            {
                if (string.IsNullOrEmpty(Key[i]))
                {
                    Key[i] = toCompleteWith;
                }
            }
        }
        /// <summary>
        /// Null segments join as empty text, so ("a", null) gives "a.".
        /// </summary>
        public override string ToString()
        {
            return string.Join(".", Key);
        }
    }
}
