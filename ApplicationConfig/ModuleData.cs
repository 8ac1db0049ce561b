/*
 * Plain name-and-id pair that a tool's GetModuleList returns for each module.
 */
namespace ApplicationConfig
{
    public class ModuleData
    {

        public string ModuleName { get; set; }

        public int ModuleId { get; set; }
    }
}
