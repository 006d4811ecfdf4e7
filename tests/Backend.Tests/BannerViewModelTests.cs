/*
 * Starts a whole system for one installation through Program.Start, using the shared language list
 * from LocalizationServiceTests as its data model, and checks the banner view model from its
 * container. The tests act only through AddBannerMessage, RemoveBannerMessage and RemoveCommand,
 * then read Messages and CurrentMessage. The disabled flag is set on the LocalDataStore from the
 * same container before any message is added.
 */
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Services;
using ALNEVIO.RSProduction.Framework.UI.ViewModel;
using Library.Data;
using RSSystemManager;
using System.Collections.Generic;
using System.Linq;
using Unity;
using Xunit;

namespace Backend.Tests
{
    public class BannerViewModelTests
    {
        /// <summary>
        /// Returns the container as well, so that tests can reach the banner service and local data
        /// store that are registered next to the view model.
        /// </summary>
        private static (BannerViewModel Banner, IUnityContainer Container) Start(long installationId)
        {
            var system = Program.Start(TestHost.Installation(installationId, dataModel: "[" + LocalizationServiceTests.Languages + "]"), installationId, new List<IComponent>());
            return (system.Container.Resolve<BannerViewModel>(), system.Container);
        }

        [Fact]
        public void Keyed_messages_are_added_updated_in_place_and_translated()
        {
            var (banner, container) = Start(278001);
            // The container and the banner service must hand out the same view model instance.
            Assert.Same(banner, ((BannerService)container.Resolve<IBannerService>()).Banner);
            var changes = new List<string>();
            banner.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            banner.AddBannerMessage("BANNER_WELCOME", "a");
            banner.AddBannerMessage("Second", "b", severity: BannerMessageSeverity.High);
            // Reusing key a replaces the first message in place, so Messages keeps two entries in
            // the order a, b while CurrentMessage follows the latest change. A button text makes
            // the button visible.
            banner.AddBannerMessage("First again", "a", "OK", url: "http://example.org");

            Assert.Equal(new[] { "a", "b" }, banner.Messages.Select(x => x.Key));
            Assert.Equal("First again", banner.CurrentMessage.Message);
            Assert.True(banner.CurrentMessage.ButtonVisible);
            Assert.Equal("http://example.org", banner.CurrentMessage.URL);
            // Each add raises exactly one PropertyChanged, and only for CurrentMessage.
            Assert.Equal(new[] { "CurrentMessage", "CurrentMessage", "CurrentMessage" }, changes);

            // BANNER_WELCOME is a key in the English strings, so it is shown as Welcome. With no
            // button text the button stays hidden.
            banner.AddBannerMessage("BANNER_WELCOME", "c");
            Assert.Equal("Welcome", banner.Messages.Last().Message);
            Assert.False(banner.Messages.Last().ButtonVisible);
        }

        [Fact]
        public void Messages_are_removed_by_key_and_by_command_after_their_action()
        {
            var (banner, _) = Start(278002);
            var clicked = false;
            banner.AddBannerMessage("One", "a");
            banner.AddBannerMessage("Two", "b", "Fix", () => clicked = true);

            banner.RemoveBannerMessage("a");
            banner.RemoveBannerMessage("unknown");
            Assert.Equal("Two", banner.CurrentMessage.Message);

            // RemoveCommand runs the message's action before removing it. Once the list is empty,
            // CurrentMessage is null.
            banner.RemoveCommand.Execute(banner.CurrentMessage);
            Assert.True(clicked);
            Assert.Null(banner.CurrentMessage);
        }

        [Fact]
        public void Disabled_banners_add_nothing_unless_forced()
        {
            var (banner, container) = Start(278003);
            ((LocalDataStore)container.Resolve<ILocalDataStore>()).BannerDisabled = true;

            banner.AddBannerMessage("Hidden", "a");
            Assert.Empty(banner.Messages);
            banner.AddBannerMessage("Shown", "b", forceBanner: true);
            Assert.Equal("Shown", banner.CurrentMessage.Message);
        }
    }
}
