/*
 * Classifies a store manipulation as atomic (0) or complex (1).
 */
namespace Composite.WindowsAzure.Store.UpSync
{
    public enum ManipulationComplexityType
    {
        Atomic=0,
        Complex
    }
}
