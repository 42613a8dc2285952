/*
 * Keeps, per user, the site server name and, for computer and for user collections, a parent
 * folder ID and a limiting collection ID, all strings that start empty.
 */
using System.Configuration;

namespace SyneRio.Properties
{
    /// <summary>
    /// The user's settings, kept from one start to the next by Save().
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// One shared instance; Synchronized makes reads and writes of the values thread-safe, so
        /// it can be used off the UI thread.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string MECMServer
        {
            // The indexer key has to match the setting's name; nameof keeps the two in step, and
            // the cast holds because the setting is a string.
            get { return (string)this[nameof(MECMServer)]; }
            set { this[nameof(MECMServer)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ComputerParentFolderID
        {
            get { return (string)this[nameof(ComputerParentFolderID)]; }
            set { this[nameof(ComputerParentFolderID)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ComputerLimitingCollectionID
        {
            get { return (string)this[nameof(ComputerLimitingCollectionID)]; }
            set { this[nameof(ComputerLimitingCollectionID)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserParentFolderID
        {
            get { return (string)this[nameof(UserParentFolderID)]; }
            set { this[nameof(UserParentFolderID)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string UserLimitingCollectionID
        {
            get { return (string)this[nameof(UserLimitingCollectionID)]; }
            set { this[nameof(UserLimitingCollectionID)] = value; }
        }
    }
}
