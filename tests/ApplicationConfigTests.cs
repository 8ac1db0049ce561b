/*
 * Checks that the tool object from GetObject lists exactly two modules, drive migration with id 20
 * and mail migration with id 21, in that order.
 */
using ApplicationConfig;
using System.Linq;
using Xunit;

namespace Tests
{
    public class ApplicationConfigTests
    {
        [Fact]
        public void ToolObjectListsTheDriveAndMailModules()
        {
            ITool tool = GetObject.GetToolObject();
            Assert.Equal(new[] { (20, "One Drive To One Drive Migration"), (21, "Office 365 To Office 365 Mails Migration") },
                         tool.GetModuleList().Select(m => (m.ModuleId, m.ModuleName)));
        }
    }
}
