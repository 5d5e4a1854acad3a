/*
 * Immutable snapshot of the machine's computer system, BIOS, motherboard, disks, devices, services
 * and process names, all passed in by a caller. Every collection goes through ToSafeArray, so none
 * is ever null and none holds null entries. Computer, Bios and Motherboard are stored as given and
 * may be null.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SelmeNex.Domain.Interfaces
{
    public class EnvironmentDetectionContext
    {
        public IReadOnlyCollection<OnboardDevice> OnboardDevices { get; } = new OnboardDevice[] { };

        public IReadOnlyCollection<DiskDrive> Disks { get; } = new DiskDrive[] { };

        public IReadOnlyCollection<LogicalDisk> LogicalDisks { get; } = new LogicalDisk[] { };

        public IReadOnlyCollection<PnPEntity> Devices { get; } = new PnPEntity[] { };

        public IReadOnlyCollection<WindowsService> Services { get; } = new WindowsService[] { };

        public IReadOnlyCollection<string> Processes { get; } = new string[] { };

        public EnvironmentDetectionContext(ComputerSystem computer, Bios bios, MotherboardDevice motherboard,
            IEnumerable<OnboardDevice> onboardDevices, IEnumerable<DiskDrive> disks,
            IEnumerable<LogicalDisk> logicalDisks,
            IEnumerable<PnPEntity> devices, IEnumerable<WindowsService> services, IEnumerable<string> processes)
        {
            Computer = computer;
            Bios = bios;
            Motherboard = motherboard;
            OnboardDevices = ToSafeArray(onboardDevices);
            Disks = ToSafeArray(disks);
            LogicalDisks = ToSafeArray(logicalDisks);
            Devices = ToSafeArray(devices);
            Services = ToSafeArray(services);
            Processes = ToSafeArray(processes);

        }
      

        public ComputerSystem Computer { get; }
        public Bios Bios { get; }
        public MotherboardDevice Motherboard { get; }

        /// <summary>
        /// A null source becomes an empty array and null elements are dropped, so [a, null, b]
        /// becomes [a, b]. ToArray makes a copy, so later changes to the caller's collection do not
        /// show here.
        /// </summary>
        private static T[] ToSafeArray<T>(IEnumerable<T> items) => (items?.Where(e => e != null))?.ToArray() ?? new T[] { };


    }
    
}
