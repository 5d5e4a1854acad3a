// Stand-in for macOS Foundation (no macOS here): the collection types (arrays, sets, dictionaries) this project uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ObjCRuntime;

namespace Foundation
{
    public class NSArray : NSObject, IEnumerable<NSObject>
    {
        readonly NSObject[] _items;

        internal NSArray(NSObject[] items)
        {
            _items = items ?? new NSObject[0];
        }

        public static NSArray FromNSObjects(params NSObject[] items)
        {
            return new NSArray((NSObject[])items.Clone());
        }

        /// <summary>
        /// There are no native arrays here, so every handle reads as an empty array.
        /// </summary>
        public static string[] StringArrayFromHandle(NativeHandle handle)
        {
            return new string[0];
        }

        public nuint Count
        {
            get { return (nuint)_items.Length; }
        }

        public T GetItem<T>(nuint index) where T : NSObject
        {
            return _items[(int)index] as T;
        }

        public IEnumerator<NSObject> GetEnumerator()
        {
            return ((IEnumerable<NSObject>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            // Prints the whole array on one line here, whereas Foundation's description puts each
            // element on its own indented line.
            return "(" + string.Join(", ", (object[])_items) + ")";
        }
    }

    public class NSSet<TKey> : NSObject where TKey : NSObject
    {
        readonly HashSet<TKey> _items;

        public NSSet(params TKey[] objs)
        {
            _items = new HashSet<TKey>(objs);
        }

        public bool Contains(TKey obj)
        {
            return _items.Contains(obj);
        }
    }

    public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        internal readonly Dictionary<NSObject, NSObject> Items = new Dictionary<NSObject, NSObject>();

        public NSDictionary()
        {
        }

        public NSObject this[string key]
        {
            get { return ObjectForKey(new NSString(key)); }
        }

        public NSObject ObjectForKey(NSObject key)
        {
            NSObject value;
            return key != null && Items.TryGetValue(key, out value) ? value : null;
        }

        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            var text = new StringBuilder("{");
            foreach (var pair in Items)
            {
                // All pairs go on one line here, whereas Foundation's description writes each key
                // = value; pair on its own indented line.
                text.Append(' ').Append(pair.Key).Append(" = ").Append(pair.Value).Append(';');
            }

            return text.Append(" }").ToString();
        }
    }

    public class NSMutableDictionary : NSDictionary
    {
        public NSMutableDictionary()
        {
        }

        public new NSObject this[string key]
        {
            get { return ObjectForKey(new NSString(key)); }
            set { Items[new NSString(key)] = value; }
        }
    }
}
