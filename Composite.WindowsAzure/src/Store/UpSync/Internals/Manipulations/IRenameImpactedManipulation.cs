/*
 * Implemented by manipulations that take a RenameManager through registration.
 */
namespace Composite.WindowsAzure.Store.UpSync.Internals.Manipulations
{
    internal interface IRenameImpactedManipulation
    {
        void RegisterRenameManager(RenameManager renameManager);
    }
}
