/*
 * Immutable battery reading in which every value is nullable, so an unknown charging state, level
 * or remaining time stays null instead of taking a default.
 */
using RenbeNex.Contracts;

namespace SelmeNex.Domain.Interfaces
{
    public class BatteryStatus : IValidReplayMessage, IValidServiceMessage
    {
        public BatteryStatus(bool? isCharging, float? level, int? timeLeft)
        {
            IsCharging = isCharging;
            Level = level;
            TimeLeft = timeLeft;
        }

        public bool? IsCharging { get; }
        public float? Level { get; }
        public int? TimeLeft { get; }
    }

}
