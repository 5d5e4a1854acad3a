/*
 * Pairing reply that adds a name and paired and prepared flags to AckResponse's message and
 * exception text.
 */
namespace SelmeNex.Domain.Interfaces.Remote
{
    public class PairResult : AckResponse
    {
        public PairResult() : base()
        {
        }

        public string Name { get; set; }
        public bool IsPaired { get; set; }
        public bool IsPrepared { get; set; }
    }
}
