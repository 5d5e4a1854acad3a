/*
 * BIOS details with non-null defaults (empty strings and an empty characteristics array), so
 * readers see null only if a caller assigns it.
 */
using System.Collections.Generic;

namespace SelmeNex.Domain.Interfaces
{
    public class Bios
    {
        public  IEnumerable<BiosCharacteristics> Characteristics { get; set; } = new BiosCharacteristics[] { };

        public string SerialNumber { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string Manufacturer { get; set; } = string.Empty;

        public string Model { get; set; } = string.Empty;
    }
}
