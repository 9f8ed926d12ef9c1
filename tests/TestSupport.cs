using System;
using System.Collections.Generic;
using System.IO;
using Composite.WindowsAzure.Configuration;
using Composite.WindowsAzure.Store;
using Xunit;

// The role keeps static state (resolver, up-syncs, trace listeners): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Composite.WindowsAzure.Tests
{
    /// <summary>
    /// Settings from a dictionary, the way the role reads them from its configuration.
    /// </summary>
    internal class DictionarySettings : Dictionary<string, string>, ISettingsProvider
    {
        public bool TryGetSetting(string settingName, out string settingValue)
        {
            return TryGetValue(settingName, out settingValue) && !string.IsNullOrEmpty(settingValue);
        }
    }

    /// <summary>
    /// Azurite (started by .ci/run on 127.0.0.1) with a fresh deployment container and local
    /// folders per test.
    /// </summary>
    internal class TestStorage
    {
        public TestStorage()
        {
            ContainerName = UniqueName("deploy");
            Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cwa-tests", Guid.NewGuid().ToString("N")));
            Settings = new DictionarySettings
            {
                { CompositeAzureSettings.CONFIG_BLOB_CONNECTIONSTRING, "UseDevelopmentStorage=true" },
                { CompositeAzureSettings.CONFIG_BLOB_CONTAINERNAME, ContainerName },
            };
            DirectoryManager = new DirectoryManager(Path.Combine(Root.FullName, "root"), Path.Combine(Root.FullName, "www"));
        }

        public string ContainerName { get; }

        public DirectoryInfo Root { get; }

        public DictionarySettings Settings { get; }

        public DirectoryManager DirectoryManager { get; }

        public AzureStorageStore CreateStore()
        {
            return new AzureStorageStore(new CompositeAzureSettings(Settings), DirectoryManager);
        }

        public DirectoryInfo Folder(string name)
        {
            return new DirectoryInfo(Path.Combine(Root.FullName, name));
        }

        public static string UniqueName(string prefix)
        {
            return prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 12);
        }
    }
}
