using ALNEVIO.RSProduction.Framework.UI.ViewModel;

namespace ALNEVIO.RSProduction.Framework.UI.Services
{
    /// <summary>
    /// Knows the banner that shows the program's messages.
    /// </summary>
    public interface IBannerService
    {
        void RegisterBanner(BannerViewModel banner);
    }

    public class BannerService : IBannerService
    {
        public BannerViewModel Banner { get; private set; }

        public void RegisterBanner(BannerViewModel banner)
        {
            Banner = banner;
        }
    }
}
