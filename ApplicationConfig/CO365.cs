/*
 * Describes one tool through the ITool contract: a fixed display name, index 21, and two modules
 * numbered 20 and 21.
 */
using System.Collections.Generic;

namespace ApplicationConfig
{
    public class CO365 : ITool
    {
        public string GetToolName()
        {
            return "Solrevo Office 365 Migration";
        }

        public int GetToolIndex()
        {
            return 21;
        }

        public List<ModuleData> GetModuleList()
        {
            // Builds a new list on each call, so a caller's edits never carry over to later calls.
            return new List<ModuleData>()
            {
                new ModuleData() {ModuleName = "One Drive To One Drive Migration", ModuleId = 20},
                new ModuleData() {ModuleName = "Office 365 To Office 365 Mails Migration", ModuleId = 21},
            };
        }
    }
}
