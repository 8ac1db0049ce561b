/*
 * Contract a tool implements to report its display name, numeric index and modules.
 */
using System.Collections.Generic;

namespace ApplicationConfig
{
    public interface ITool
    {
        string GetToolName();
        int GetToolIndex();
        List<ModuleData> GetModuleList();
    }
}
