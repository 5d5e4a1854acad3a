/*
 * Immutable key plus modifiers, compared by value. The two constructors differ only in argument
 * order, and the first one defaults the modifiers to None.
 */
using SelmeNex.Domain.Interfaces.Common;

namespace SelmeNex.Domain.Interfaces
{
    public class KeyCombination : System.IEquatable<KeyCombination>
    {
        public KeyCombination(KeyCode keyCode, KeyModifiers modifer = KeyModifiers.None)
        {
            Modifiers = modifer;
            KeyCode = keyCode;
        }

        public KeyCombination(KeyModifiers modifiers,KeyCode keyCode)
        {
            Modifiers = modifiers;
            KeyCode = keyCode;
        }

        public KeyModifiers Modifiers { get; }
        public KeyCode KeyCode { get; }


        public bool Equals(KeyCombination other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return KeyCode == other.KeyCode && Modifiers == other.Modifiers;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match is required, so an instance of a derived type never equals a
            // base instance here.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return Equals((KeyCombination)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Both values are cast to byte before mixing, so equal combinations always hash
                // alike. Example: KeyCode 65 with Modifiers 2 gives 65*397 = 25805, and XOR 2
                // gives 25807.
                return ((byte)KeyCode * 397) ^ (byte)Modifiers;
            }
        }
    }
}
