// Stand-in for the maker's licence client (namespace LicenseApi), for local runs and tests; not the
// real library. There is no licence service behind it: every answer is a refusal (Demo licence, module
// not subscribed, item limit exceeded, no storage), and nothing turns it to Paid.

namespace LicenseApi
{
    /// <summary>Licence level of the tool.</summary>
    public enum ToolVersion
    {
        Demo,
        Trial,
        Paid,
        demo_Expire
    }

    /// <summary>Whether a module (drive, mail, ...) is covered by the licence.</summary>
    public enum ModuleStatus
    {
        IsModuleValid,
        NotSubscribed
    }

    /// <summary>Answer to adding one item (a source user) to a paid licence.</summary>
    public enum ItemStatus
    {
        LimitExceed
    }

    /// <summary>Licence client that always refuses.</summary>
    public class LicenseController
    {
        private const string NoLicence = "No licence: this build carries the stand-in licence client, which grants nothing.";

        /// <summary>The tool's index and name are accepted and not used: there is nobody to ask.</summary>
        public LicenseController(int nToolIndex, string strToolName)
        {
        }

        /// <summary>Always Demo.</summary>
        public ToolVersion GetLicenceStatus(int nremove)
        {
            return ToolVersion.Demo;
        }

        /// <summary>Always NotSubscribed.</summary>
        public ModuleStatus GetModuleStatus(int nModuleIndex, string strModuleName)
        {
            return ModuleStatus.NotSubscribed;
        }

        /// <summary>Always LimitExceed, with the reason in strMessage.</summary>
        public ItemStatus GetItemStatusOnAddItem(int nModuleIndex, string strModuleName, string strItem, ref string strMessage)
        {
            strMessage = "Licence limit exceeded for '" + strItem + "' (" + strModuleName + "). " + NoLicence;
            return ItemStatus.LimitExceed;
        }

        /// <summary>Always false, with the reason in strMessage.</summary>
        public bool isStorageAvailable(int nModuleIndex, string strModuleName, string userMailAddress, long lSize, ref string strMessage)
        {
            strMessage = "No licensed storage available for " + userMailAddress + " (" + lSize + " bytes, " + strModuleName + "). " + NoLicence;
            return false;
        }
    }
}
