/*
 * Holds the website name and web.config path, which the provider assigns directly instead of
 * reading them from config.
 */
namespace UiPath.Migration.Parameters
{
    public class WebsiteParameters
    {
        #region Properties

        public string WebsiteName { get; set; }

        public string WebConfigPath { get; set; }

        #endregion

        #region Constructors

        public WebsiteParameters()
        {
        }

        #endregion
    }
}
