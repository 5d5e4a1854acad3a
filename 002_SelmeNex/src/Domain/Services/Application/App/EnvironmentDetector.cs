/*
 * Decides whether the process runs inside a particular virtual machine by checking hardware, disk
 * and process details in an EnvironmentDetectionContext. Each subclass yields a sequence of yes/no
 * checks, and Check returns true on the first true one. Because the checks are produced lazily,
 * later ones are not evaluated after a match. A detector that yields nothing reports false.
 */
using System.Collections.Generic;
using System.Linq;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application.App
{
    public abstract class EnvironmentDetector
    {
        protected abstract IEnumerable<bool> EnumerateChecks(EnvironmentDetectionContext context);

        public bool Check(EnvironmentDetectionContext context)
        {
            return EnumerateChecks(context).Any(c => c);
        }
    }

    public class HyperVMachine : EnvironmentDetector
    {
        protected override IEnumerable<bool> EnumerateChecks(EnvironmentDetectionContext context)
        {
            // Checks on a missing Computer, Motherboard or Bios are skipped rather than yielding
            // false. The literals are lowercase and string.Contains is case-sensitive, so these
            // match only lowercase context values.
            if(context.Computer != null) yield return (context.Computer.Manufacturer.Contains("microsoft") && context.Computer.Model.Contains("virtual"));
            yield return context.Disks.Any(d => d.Caption.Contains("virtual"));
        }
    }

    public class QEmuMachine : EnvironmentDetector
    {
        protected override IEnumerable<bool> EnumerateChecks(EnvironmentDetectionContext context)
        { 
            // A null disk name makes the comparison null >= 0, which is false, so such disks don't
            // match.
            yield return context.Disks.Any(d => d.Name?.IndexOf("qemu") >= 0);
        }
    }

    public class VirtualBoxMachine : EnvironmentDetector
    {
        protected override IEnumerable<bool> EnumerateChecks(EnvironmentDetectionContext context)
        {
            // Either check is enough, and the process check runs only if the disk check fails.
            yield return context.Disks.Any(d => d.Model.Contains("vbox"));
            yield return context.Processes.Any(p => p.Contains("vboxservice"));
        }
    }

    public class ParallelsMachine : EnvironmentDetector
    {
        protected override IEnumerable<bool> EnumerateChecks(EnvironmentDetectionContext context)
        {
            if (context.Computer != null) yield return context.Computer.Manufacturer.Contains("parallels");
            if (context.Motherboard != null) yield return context.Motherboard.Manufacturer.Contains("parallels");
            if (context.Bios != null)
            {
                yield return context.Bios.Manufacturer.Contains("parallels");
                yield return context.Bios.SerialNumber.Contains("parallels");
            }

            yield return context.OnboardDevices.Any(d => d.Description.Contains("parallels"));
            yield return context.LogicalDisks.Any(d => d.VolumeName.Contains("parallels"));
        }
    }

    public class VirtualPcMachine : EnvironmentDetector
    {
        protected override IEnumerable<bool> EnumerateChecks(EnvironmentDetectionContext context)
        {
            if(context.Motherboard != null) yield return context.Motherboard.Product.Contains("virtual machine");
            if (context.Computer != null) yield return context.Computer.Model.Contains("virtual machine");
            yield return context.Processes.Any(p => p.Contains("vmusrvc"));
            yield return context.Processes.Any(p => p.Contains("vmsrvc"));
        }
    }
}
