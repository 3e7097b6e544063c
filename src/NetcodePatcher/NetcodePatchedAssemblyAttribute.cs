/*
 * Declares an attribute that carries no data and may only be applied to a module.
 */
namespace LCDrone.NetcodePatcher
{
    [System.AttributeUsage(System.AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : System.Attribute
    {
        public NetcodePatchedAssemblyAttribute() { }
    }
}
