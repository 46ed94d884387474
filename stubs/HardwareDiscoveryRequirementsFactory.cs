// Stand-in for the physics services' hardware discovery requirements factory
// (Agilent.PhysicsServices), which the caller of the library hands to HardwareManager.Build. The
// library only stores and returns it, so the stand-in has no members.
namespace Agilent.PhysicsServices
{
    /// <summary>
    /// Supplies the requirements for hardware discovery; opaque to the library.
    /// </summary>
    public class HardwareDiscoveryRequirementsFactory
    {
    }
}
