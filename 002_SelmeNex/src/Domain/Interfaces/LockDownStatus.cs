/*
 * Lockdown flag fixed at construction; no member of the class uses the private setter.
 */
namespace SelmeNex.Domain.Interfaces
{
    public class LockDownStatus
    {
        public LockDownStatus(bool isLocked)
        {
            IsLocked = isLocked;
        }


        public bool IsLocked { get; private set; }
    }
}
