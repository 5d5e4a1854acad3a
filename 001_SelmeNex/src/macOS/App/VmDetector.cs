/*
 * Builds a detection context and checks it against five detectors in a fixed order, reporting the
 * first match or null. As a start-up action it runs that check only when DEBUG_EnableVMDetection
 * is set, and a match throws, so the failure reaches start-up.
 */
using System.Reactive;
using Rxns;
using SelmeNex.Domain.Interfaces;
using SelmeNex.Domain.Services.Application.App;
using SelmeNex.Domain.Services.Application.Remote;

namespace SelmeNex.macOS.App
{
    /// <summary>
    /// Matches the detection context against the core's VM detectors. As a start-up check it stops
    /// the start when DEBUG_EnableVMDetection is on and a VM is found.
    /// </summary>
    public class VmDetector : IVmDetector, IStartupAction
    {
        /// <summary>
        /// Order decides the result: a context matching several detectors reports the earliest
        /// listed, e.g. HyperVMachine over QEmuMachine. The table is static, so all instances share
        /// it.
        /// </summary>
        private static readonly (VirtualEnvironment Vm, EnvironmentDetector Detector)[] _detectors =
        {
            (VirtualEnvironment.HyperVMachine, new HyperVMachine()),
            (VirtualEnvironment.QEmuMachine, new QEmuMachine()),
            (VirtualEnvironment.VirtualBoxMachine, new VirtualBoxMachine()),
            (VirtualEnvironment.ParallelsMachine, new ParallelsMachine()),
            (VirtualEnvironment.VirtualPC, new VirtualPcMachine())
        };

        private readonly IVmDetectionContextFactory _context;

        public VmDetector(IVmDetectionContextFactory context)
        {
            _context = context;
        }

        public string Title => "Checking environment...";
        public string FaileMessage => "Virtual machine check failed";
        public int Priority => 3;

        public VirtualEnvironment? DetectVirutalEnvironment()
        {
            // A fresh context is built on every call.
            var context = _context.Detect();
            foreach (var (vm, detector) in _detectors)
            {
                if (detector.Check(context))
                {
                    return vm;
                }
            }

            // No detector matched.
            return null;
        }

        public IObservable<Unit> OnStart => Rxn.Create(() =>
        {
            if (!ReplayApp.DEBUG_EnableVMDetection)
            {
                // With detection off, nothing is checked and the action completes without error.
                return;
            }

            var vm = DetectVirutalEnvironment();
            if (vm != null)
            {
                // The message names the matched environment, e.g. ParallelsMachine, and puts the
                // restart hint on a new line.
                throw new Exception($"This application cannot run in a virtual machine ({vm}).{Environment.NewLine}Please restart it on a physical computer.");
            }
        });
    }
}
