/*
 * Factory that hands out a new CO365 on each call as the ITool in use.
 */
namespace ApplicationConfig
{
    public class GetObject
    {
        public static ITool GetToolObject()
        {
            return new CO365();
        }
    }
}
