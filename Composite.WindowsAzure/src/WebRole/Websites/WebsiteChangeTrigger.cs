using System.Collections.Generic;
using Composite.WindowsAzure.Store;
using Composite.WindowsAzure.Store.Plugin;

namespace Composite.WindowsAzure.WebRole.Websites
{
    /// <summary>
    /// A trigger's view of its file at one time.
    /// </summary>
    public class TriggerState
    {
        /// <summary>
        /// True when the file differs from the trigger's accepted state.
        /// </summary>
        public bool IsChanged { get; internal set; }

        public IFileProfile FileProfile { get; set; }
    }

    /// <summary>
    /// Watches one file in a website's configuration store through its ETag.
    /// </summary>
    public abstract class WebsiteChangeTrigger
    {
        protected WebsiteChangeTrigger(string fileName)
        {
            State = new TriggerState { FileProfile = new FileProfile(fileName) };
        }

        /// <summary>
        /// The last accepted state.
        /// </summary>
        public TriggerState State { get; set; }

        public TriggerState CreateNewState(IStoreAccess storeAccess)
        {
            var fileProfile = storeAccess.GetFileProfile(State.FileProfile.Path);
            return new TriggerState
            {
                FileProfile = fileProfile,
                IsChanged = fileProfile.Exist != State.FileProfile.Exist || fileProfile.ETag != State.FileProfile.ETag
            };
        }

        /// <summary>
        /// Puts what changed into the change set.
        /// </summary>
        public abstract void CheckForChanges(IStoreAccess storeAccess, WebsiteSettingChangeSet changeSet, TriggerState newState);
    }

    /// <summary>
    /// Reads a rewritten WebsiteConfiguration.xml into the change set.
    /// </summary>
    public class WebsiteConfigurationChangeTrigger : WebsiteChangeTrigger
    {
        public WebsiteConfigurationChangeTrigger() : base(WebsiteSetting.WEBSITE_CONFIGFILE)
        {
        }

        public override void CheckForChanges(IStoreAccess storeAccess, WebsiteSettingChangeSet changeSet, TriggerState newState)
        {
            if (!newState.IsChanged || !newState.FileProfile.Exist) return;

            var newSetting = new WebsiteSetting
            {
                Name = changeSet.WebsiteName,
                StoreName = changeSet.StoreName.Old,
                Bindings = new List<WebsiteBinding>()
            };
            newSetting.FromXDocument(storeAccess.GetXDocument(WebsiteSetting.WEBSITE_CONFIGFILE));
            changeSet.SetNewSetting(newSetting);
        }
    }

    /// <summary>
    /// Reports only that the file was touched, as LastSynchronized.txt is to ask for a sync.
    /// </summary>
    public class WebsiteFileTouchedTrigger : WebsiteChangeTrigger
    {
        public WebsiteFileTouchedTrigger(string fileName) : base(fileName)
        {
        }

        public override void CheckForChanges(IStoreAccess storeAccess, WebsiteSettingChangeSet changeSet, TriggerState newState)
        {
        }
    }
}
