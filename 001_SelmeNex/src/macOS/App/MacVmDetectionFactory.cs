/*
 * Turns system_profiler's JSON for the hardware, storage and display data types, plus the running
 * processes, into the context the VM detectors read. A missing data type gives no records and a
 * missing field an empty string. So an empty profile yields null computer and bios and no drives,
 * volumes or displays, while processes are still listed.
 */
using Newtonsoft.Json.Linq;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Builds the VM detection context from system_profiler's hardware, storage and display
    /// records and the running processes. Values are lower-cased, as the detectors match
    /// lower-case text.
    /// </summary>
    public class MacVmDetectionFactory : AppDetectionFactory
    {
        private readonly IOsProcessProvider _processes;
        private readonly ISystemProfiler _profiler;

        public MacVmDetectionFactory(IOsProcessProvider processes, ISystemProfiler profiler) : base(processes)
        {
            _processes = processes;
            _profiler = profiler;
        }

        public override EnvironmentDetectionContext Detect()
        {
            var profile = _profiler.GetProfile("SPHardwareDataType", "SPStorageDataType", "SPDisplaysDataType");
            // Only the first hardware record is used; with none, computer and bios stay null.
            var hardware = Items(profile, "SPHardwareDataType").FirstOrDefault();
            var storage = Items(profile, "SPStorageDataType").ToArray();

            // macOS names no maker; the model identifier is the nearest (a VM's names its maker).
            var computer = hardware == null ? null : new ComputerSystem
            {
                Manufacturer = Value(hardware, "machine_model"),
                Model = $"{Value(hardware, "machine_name")} {Value(hardware, "machine_model")}"
            };
            var bios = hardware == null ? null : new Bios
            {
                SerialNumber = Value(hardware, "serial_number"),
                Version = Value(hardware, "boot_rom_version"),
                Model = Value(hardware, "machine_model")
            };
            // Each storage record gives one drive named after its physical device. A record
            // without physical_drive gives a drive whose names are empty.
            var disks = storage.Select(v => Value(v, "physical_drive.device_name"))
                               .Select(name => new DiskDrive { Caption = name, Name = name, Model = name });
            // Volume names come from each storage record's _name.
            var volumes = storage.Select(v => new LogicalDisk { VolumeName = Value(v, "_name") });
            var displays = Items(profile, "SPDisplaysDataType").Select(d => new OnboardDevice { Description = Value(d, "sppci_model") });
            // Process names are lower-cased like the profile values; a null name stays null.
            var processes = _processes.GetAllProcesses(CancellationToken.None).Select(p => p.Name?.ToLowerInvariant());

            return new EnvironmentDetectionContext(computer, bios, null, displays, disks, volumes, null, null, processes);
        }

        /// <summary>
        /// A data type that is absent or not an array yields no items, so callers never get null.
        /// </summary>
        private static IEnumerable<JToken> Items(JObject profile, string dataType) => profile[dataType] as JArray ?? new JArray();

        /// <summary>
        /// path is a JSON path, so physical_drive.device_name reaches a nested field; a missing
        /// field gives an empty string, never null.
        /// </summary>
        private static string Value(JToken item, string path) => item.SelectToken(path)?.ToString().ToLowerInvariant() ?? string.Empty;
    }
}
