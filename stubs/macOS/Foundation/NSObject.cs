// Stand-in for macOS Foundation (no macOS here): NSObject, key-value observing and the export attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using ObjCRuntime;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute()
        {
        }

        public RegisterAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute()
        {
        }

        public ExportAttribute(string selector)
        {
            Selector = selector;
        }

        public string Selector { get; set; }
    }

    [Flags]
    public enum NSKeyValueObservingOptions : ulong
    {
        New = 1,
        Initial = 4
    }

    public class NSObservedChange
    {
        public NSObservedChange(NSObject oldValue, NSObject newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public NSObject OldValue { get; private set; }
        public NSObject NewValue { get; private set; }
    }

    public class NSObject : IDisposable
    {
        static readonly NSString _changeNewKey = new NSString("new");

        readonly object _observerGate = new object();
        readonly List<KeyObserver> _observers = new List<KeyObserver>();

        public static NSString ChangeNewKey
        {
            get { return _changeNewKey; }
        }

        /// <summary>
        /// Runs the action on the main thread: inline when already there, else posts and waits.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            MainQueue.Invoke(action);
        }

        /// <summary>
        /// Posts the action to the main-thread queue.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action)
        {
            MainQueue.Post(action);
        }

        /// <summary>
        /// Wraps strings, numbers and booleans; NSObjects pass through; anything else gives null.
        /// </summary>
        public static NSObject FromObject(object obj)
        {
            if (obj == null)
            {
                return null;
            }

            var nsObject = obj as NSObject;
            if (nsObject != null)
            {
                return nsObject;
            }

            var str = obj as string;
            if (str != null)
            {
                return new NSString(str);
            }

            if (obj is bool)
            {
                return new NSNumber((bool)obj);
            }

            if (obj is int || obj is long || obj is short || obj is byte || obj is uint || obj is ulong || obj is ushort || obj is sbyte || obj is float || obj is double)
            {
                // Every numeric type becomes a double NSNumber here, whereas the real FromObject
                // keeps the value's own integer or floating-point kind.
                return new NSNumber(Convert.ToDouble(obj, CultureInfo.InvariantCulture));
            }

            return null;
        }

        /// <summary>
        /// The value observed under a key; observable keys are answered by the classes that have them.
        /// </summary>
        public virtual NSObject ValueForKey(NSString key)
        {
            // An unknown key gives null here, whereas Foundation's valueForKey raises an
            // undefined-key exception for a key the object does not support.
            return null;
        }

        /// <summary>
        /// Key-value observing: the observer is told about changes to the key until the result is
        /// disposed. With Initial it is called at once with the current value.
        /// </summary>
        public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
        {
            var registration = new KeyObserver(this, key, observer);
            int count;
            lock (_observerGate)
            {
                _observers.Add(registration);
                count = CountObservers(key);
            }

            OnObserversChanged(key, count);

            if ((options & NSKeyValueObservingOptions.Initial) != 0)
            {
                observer(new NSObservedChange(null, ValueForKey(new NSString(key))));
            }

            return registration;
        }

        internal virtual void OnObserversChanged(string key, int count)
        {
        }

        internal void NotifyObservers(string key, NSObject oldValue, NSObject newValue)
        {
            List<KeyObserver> targets = new List<KeyObserver>();
            lock (_observerGate)
            {
                foreach (var observer in _observers)
                {
                    if (observer.Key == key)
                    {
                        targets.Add(observer);
                    }
                }
            }

            var change = new NSObservedChange(oldValue, newValue);
            foreach (var target in targets)
            {
                target.Callback(change);
            }
        }

        void RemoveObserver(KeyObserver registration)
        {
            int count;
            lock (_observerGate)
            {
                if (!_observers.Remove(registration))
                {
                    return;
                }

                count = CountObservers(registration.Key);
            }

            OnObserversChanged(registration.Key, count);
        }

        int CountObservers(string key)
        {
            var count = 0;
            foreach (var observer in _observers)
            {
                if (observer.Key == key)
                {
                    count++;
                }
            }

            return count;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Nothing native is released here, whereas Foundation's NSObject gives up its native
        /// object reference when disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        class KeyObserver : IDisposable
        {
            readonly NSObject _owner;

            public KeyObserver(NSObject owner, string key, Action<NSObservedChange> callback)
            {
                _owner = owner;
                Key = key;
                Callback = callback;
            }

            public string Key { get; private set; }
            public Action<NSObservedChange> Callback { get; private set; }

            public void Dispose()
            {
                _owner.RemoveObserver(this);
            }
        }
    }
}
