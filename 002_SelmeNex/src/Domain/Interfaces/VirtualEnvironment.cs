/*
 * Names the environments a detector can report, numbered 0 to 7 in declaration order.
 */
namespace SelmeNex.Domain.Interfaces
{
    public enum VirtualEnvironment
    {
        VmWarePlayer,
        HyperVMachine,
        JailBreak,
        QEmuMachine,
        VirtualBoxMachine,
        ParallelsMachine,
        VirtualPC,
        Xen
    }
}
