/*
 * Decides for each published key combination whether the OS key event may pass. It subscribes to
 * the combinations provider in its constructor, and each event is either proceeded or aborted.
 * While Enabled is false, which is its default, everything passes. When enabled, any combination
 * carrying the Win modifier, or matching a locked one-item sequence, is aborted. Locked sequences
 * live in a hash set keyed by value equality of their combinations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.App
{
    public class KeyboardInputLocker : IKeyboardInputLocker
    {
        /// <summary>
        /// Value wrapper, so two sequences built from separate arrays with the same combinations in
        /// the same order count as the same set entry.
        /// </summary>
        private class KeyCombinationSequence : IEquatable<KeyCombinationSequence>
        {
            private readonly int _hashCode;

            public KeyCombinationSequence(params KeyCombination[] items)
            {
                if (items == null)
                {
                    throw new ArgumentNullException(nameof(items));
                }

                if (items.Length == 0)
                {
                    throw new ArgumentException("Key combination sequence can't be empty.", nameof(items));
                }

                Items = items;
                // The hash is fixed at construction. Starting from 0, the first step gives 0 ^ (0
                // + h1) = h1, and each later combination mixes in as hash ^ (hash * 397 + h).
                // unchecked lets overflow wrap instead of throwing, and because order matters, A
                // then B usually hashes differently from B then A.
                _hashCode = items.Aggregate(0, (hash, combination) =>
                {
                    unchecked
                    {
                        hash = hash ^ ((hash * 397) + combination.GetHashCode());
                    }

                    return hash;
                });
            }

            public IReadOnlyList<KeyCombination> Items { get; }

            public bool Equals(KeyCombinationSequence other)
            {
                if (other is null)
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                // The cached hash is a cheap first filter; SequenceEqual then compares each item
                // in order using KeyCombination's equality.
                return _hashCode == other._hashCode && Items.SequenceEqual(other.Items);
            }

            public override bool Equals(object obj)
            {
                if (obj is null)
                {
                    return false;
                }

                if (ReferenceEquals(this, obj))
                {
                    return true;
                }

                // Requires an exact type match, so an instance of a derived type never equals this
                // one.
                return obj.GetType() == GetType() && Equals((KeyCombinationSequence)obj);
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }
        }

        private const int MaxKeySequenceLength = 3;

        private readonly HashSet<KeyCombinationSequence> _lockedKeyCombinationSequences =
            new HashSet<KeyCombinationSequence>();

        private readonly IKeyCombinationsProvider _keyCombinationsProvider;
        private readonly IDisposable _keysub;
        private KeyCombination[] _lastKeyCombinations = new KeyCombination[0];

        public KeyboardInputLocker(IKeyCombinationsProvider keyCombinationsProvider)
        {
            if (keyCombinationsProvider is null)
            {
                throw new ArgumentNullException(nameof(keyCombinationsProvider));
            }

            _keyCombinationsProvider = keyCombinationsProvider;
            _keysub = _keyCombinationsProvider.OnKeyCombination.Subscribe(OnKeyCombination);
        }

        public bool Enabled { get; set; }

        public void LockKeyCombinationSequence(params KeyCombination[] sequence)
        {
            // Locking an already locked sequence changes nothing because the set uses value
            // equality. A null or empty sequence throws from the wrapper's constructor.
            _lockedKeyCombinationSequences.Add(new KeyCombinationSequence(sequence));
        }

        public void UnlockKeyCombinationSequence(params KeyCombination[] sequence)
        {
            // Removal works with a freshly built wrapper because lookup is by value, not by the
            // instance that was added.
            _lockedKeyCombinationSequences.Remove(new KeyCombinationSequence(sequence));
        }

        #region IDisposible

        public void Dispose()
        {
            _keysub.Dispose();
        }

        #endregion

        private void OnKeyCombination(IKeyCombinationEventArgs args)
        {
            Logger.LogDebug($"Interceptor working - Modifier: {args.Combination.Modifiers}  || Key: {args.Combination.KeyCode}");

            if (!Enabled)
            {
                Logger.LogDebug("BYPASSED keypress");
                args.Proceed();
                return;
            }

            // The incoming combination is wrapped as a one-item sequence, so only locked sequences
            // of exactly one combination can match here.
            if (args.Combination.Modifiers.HasFlag(KeyModifiers.Win) ||
                _lockedKeyCombinationSequences.Contains(new KeyCombinationSequence(args.Combination)))
            {
                Logger.LogDebug("ABORTED keypress");
                args.Abort();
                return;
            }

            args.Proceed();
            Logger.LogDebug("ACCEPTED keypress");

        }
    }
}
