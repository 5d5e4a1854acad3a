/*
 * Holds a JSON string that is fixed after construction and can produce a shortened display form.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class JsonHolder
    {
        public JsonHolder(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public string DebugValue()
        {
            // Values of 100 or more characters keep the first and last 50 plus the length; e.g.
            // 250 characters give 50 + "..." + 50 + " (Length: 250)", while shorter, null or empty
            // values return as they are.
            if (!string.IsNullOrEmpty(Value) && Value.Length >= 100)
                return $"{Value.Substring(0, 50)}...{Value.Substring(Value.Length-50, 50)} (Length: {Value.Length})";
            else
                return Value;
        }
    }
}
