/*
 * Describes how a website's settings changed. ChangedArgument holds an old and a new value for one
 * property, and both start equal. WebsiteSettingChangeSet takes such a snapshot of a
 * WebsiteSetting; SetNewSetting then replaces the new values, and IsChanged combines the
 * per-property results with the trigger states. WebsiteSettingsChangedEventArgs groups websites
 * that were added, removed or updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Composite.WindowsAzure.WebRole.Websites
{
    public class ChangedArgument<T>
    {
        public ChangedArgument(T value)
        {
            // IsChanged calls Old.Equals, so a null Old would throw there. For bool and enum
            // arguments this check never fires.
            if (value == null) throw new ArgumentNullException("value", "value cannot be null");
            this.Old = this.New = value;
        }

        public T Old { get; set; }

        public T New { get; set; }

        /// <summary>
        /// Compares with T's Equals, so an Old of "a" and a New of "a" give false.
        /// </summary>
        public virtual bool IsChanged { get { return !this.Old.Equals(this.New); } }
    }

    public class BindingsChangedArgument : ChangedArgument<IEnumerable<WebsiteBinding>>
    {
        public BindingsChangedArgument(IEnumerable<WebsiteBinding> value) : base(value)
        {
        }

        /// <summary>
        /// Set differences use WebsiteBinding's equality and also drop duplicates. For example,
        /// with Old {A, B} and New {B, C}, Added is {C} and Removed is {A}.
        /// </summary>
        public IEnumerable<WebsiteBinding> Added { get { return this.New.Except(this.Old).ToList(); } }

        public IEnumerable<WebsiteBinding> Removed { get { return this.Old.Except(this.New).ToList(); } }

        /// <summary>
        /// Compares the contents of the two sequences rather than the sequence objects, so a new
        /// list holding the same bindings counts as unchanged.
        /// </summary>
        public override bool IsChanged { get { return this.Added.Any() || this.Removed.Any(); } }
    }

    public class WebsiteSettingChangeSet
    {
        public WebsiteSettingChangeSet(WebsiteSetting websiteSetting)
        {
            this.WebsiteName = websiteSetting.Name;
                        
            this.WriteBackToStore = new ChangedArgument<bool>(websiteSetting.WriteBackToStore);
            // Old and New both refer to the setting's own Bindings list until SetNewSetting
            // replaces New.
            this.Bindings = new BindingsChangedArgument(websiteSetting.Bindings);
            this.StoreName = new ChangedArgument<string>(websiteSetting.StoreName);
            this.WebsiteType = new ChangedArgument<string>(websiteSetting.WebsiteType);
            this.DownSyncMode = new ChangedArgument<WebsiteSetting.DownSyncModes>(websiteSetting.DownSyncMode);
        }

        /// <summary>
        /// Gets or sets the change key (a <see cref="Guid"/>) that identifies the current change set (there can only be one active change set at any time)
        /// </summary>
        /// <value>
        /// The change key.
        /// </value>
        public Guid ChangeKey { get; set; }

        public bool IsChanged
        {
            get
            {
                // Triggers is null until it is assigned; until then, only property changes count.
                return (this.Triggers != null && this.Triggers.Any(k=>k.Value.IsChanged))
                    || this.StoreName.IsChanged
                    || this.WriteBackToStore.IsChanged
                    || this.Bindings.IsChanged
                    || this.DownSyncMode.IsChanged
                    || this.WebsiteType.IsChanged;
            }
        }

        public bool MissingRequiredUpdateLease { get; set; }
        
        public IDictionary<WebsiteChangeTrigger, TriggerState> Triggers { get; set; }

        public ChangedArgument<string> StoreName { get; private set; }

        public ChangedArgument<bool> WriteBackToStore { get; private set; }

        public BindingsChangedArgument Bindings { get; private set; }

        public ChangedArgument<string> WebsiteType { get; private set; }

        public String WebsiteName { get; private set; }

        public ChangedArgument<WebsiteSetting.DownSyncModes> DownSyncMode { get; private set; }

        /// <summary>
        /// Only New values are replaced, so Old keeps the values captured at construction and
        /// IsChanged measures against them. WebsiteName is not compared.
        /// </summary>
        public void SetNewSetting(WebsiteSetting newsettings)
        {
            this.StoreName.New = newsettings.StoreName;
            this.WriteBackToStore.New = newsettings.WriteBackToStore;
            this.Bindings.New = newsettings.Bindings;
            this.WebsiteType.New = newsettings.WebsiteType;
            this.DownSyncMode.New = newsettings.DownSyncMode;
        }
    }

    public class WebsiteSettingsChangedEventArgs : EventArgs
    {
        public ICollection<WebsiteSetting> Added { get; set; }

        public ICollection<WebsiteSetting> Removed { get; set; }

        public ICollection<WebsiteSettingChangeSet> Updated { get; set; }

        /// <summary>
        /// Added, Removed and Updated must all be set, because Any throws on a null source.
        /// </summary>
        public bool Changed { get { return this.Added.Any() || this.Removed.Any() || this.Updated.Any(); } }

        
    }
}
