using System;
using System.Text.RegularExpressions;

namespace Composite.WindowsAzure.Store
{
    /// <summary>
    /// A rule for the store paths that match its pattern: '*' stands for any text, '\' included,
    /// and a plain path matches that file or everything below that folder. Case is ignored.
    /// </summary>
    public abstract class SyncDamperRule
    {
        private readonly Regex _regex;

        protected SyncDamperRule(string filePattern)
        {
            if (filePattern != null)
            {
                _regex = new Regex("^" + Regex.Escape(filePattern.Replace('/', '\\')).Replace(@"\*", ".*") + @"(\\.*)?$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
        }

        public bool IsMatch(string path)
        {
            return _regex != null && path != null && _regex.IsMatch(path.Replace('/', '\\'));
        }
    }

    /// <summary>
    /// Paths that are never synced.
    /// </summary>
    public class NoSyncDamperRule : SyncDamperRule
    {
        public NoSyncDamperRule(string filePattern) : base(filePattern)
        {
        }
    }

    /// <summary>
    /// Repeated changes to a path go up once it has been quiet for CoolDownPeriod, or at the
    /// latest MaxAgeBeforeUpdate after the first held change.
    /// </summary>
    public class SlidingWindowSyncDamperRule : SyncDamperRule
    {
        public SlidingWindowSyncDamperRule(string filePattern, TimeSpan maxAgeBeforeUpdate, TimeSpan coolDownPeriod) : base(filePattern)
        {
            MaxAgeBeforeUpdate = maxAgeBeforeUpdate;
            CoolDownPeriod = coolDownPeriod;
        }

        public TimeSpan MaxAgeBeforeUpdate { get; }

        public TimeSpan CoolDownPeriod { get; }
    }
}
