/*
 * Supplies, per website type and store access, rules for skipping files on down-sync and for
 * damping up-sync.
 */
using System.Collections.Generic;

namespace Composite.WindowsAzure.Store
{
    public interface ISyncDamperRulesProvider
    {
        IEnumerable<NoSyncDamperRule> GetDownSyncIgnoreRules(string websiteType, IStoreAccess websiteAccess);

        IEnumerable<SyncDamperRule> GetUpsyncSyncDamperRules(string websiteType, IStoreAccess websiteAccess);
    }
}
