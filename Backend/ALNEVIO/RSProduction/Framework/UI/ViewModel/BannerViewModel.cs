/*
 * Keeps an ordered list of banner messages and exposes only the first as CurrentMessage. The
 * constructor registers the instance with the IBannerService from the container, so other code can
 * add and remove messages through that service. AddBannerMessage updates the entry with a matching
 * key or appends a new one. RemoveBannerMessage and RemoveCommand take entries out. Messages is a
 * plain List that raises no change events, so every change raises a notification for
 * CurrentMessage by hand.
 */
using GalaSoft.MvvmLight.Command;
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Framework.UI.Services;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    public class BannerViewModel : ViewModelBase
    {
        private IUnityContainer container;
        private IEnvironment environment;
        private ILocalDataStore localDataStore;

        /// <summary>
        /// Insertion order decides what is shown: CurrentMessage is always the first element.
        /// </summary>
        public List<BannerMessage> Messages { get; set; } = new List<BannerMessage>();

        public BannerViewModel(IUnityContainer container, IEnvironment environment, ILocalDataStore localDataStore) : base(container)
        {
            this.container = container;
            this.environment = environment;
            this.localDataStore = localDataStore;

            // register this module to the banner service
            container.Resolve<IBannerService>().RegisterBanner(this);

            // add remove banner message command
            RemoveCommand = new RelayCommand<BannerMessage>(Remove);
        }

        /// <summary>
        /// Runs when the user dismisses a banner through RemoveCommand. The message's ButtonAction
        /// runs before the message is removed, so the action still finds it in Messages.
        /// </summary>
        void Remove(BannerMessage message)
        {
            // execute banner defined action, if present
            if(message.ButtonAction != null)
                message.ButtonAction();

            // remove message
            Messages.Remove(message);

            // notify ui to refresh
            NotifyPropertyChanged(() => CurrentMessage);
        }

        public RelayCommand<BannerMessage> RemoveCommand { get; set; }

        /// <summary>
        /// Keys are compared with ==, so all calls that keep the default empty key share one slot.
        /// AddBannerMessage("A") followed by AddBannerMessage("B") leaves a single message reading
        /// "B". forceBanner overrides the BannerDisabled setting in the local data store.
        /// </summary>
        public void AddBannerMessage(
            string message,
            string key = "",
            string buttonContent = "",
            Action buttonAction = null,
            BannerMessageSeverity severity = BannerMessageSeverity.Medium,
            string url = "",
            bool forceBanner = false)
        {
            // ignore request completely if banner is disabled
            if (localDataStore.BannerDisabled && !forceBanner)
                return;

            // support python multilanguage if string is prepared for it
            if (environment.GetLanguageStringInstance(message) != null)
                message = environment.GetLanguageString(message);

            // Like the message, the button text is replaced only when the environment finds a
            // language string instance for it; otherwise it is kept as given.
            if (environment.GetLanguageStringInstance(buttonContent) != null)
                buttonContent = environment.GetLanguageString(buttonContent);

            var existingOne = Messages.FirstOrDefault(x => x.Key == key);

            if(existingOne != null)
            {
                // replace existing one
                existingOne.Message = message;
                existingOne.ButtonContent = buttonContent;
                existingOne.BannerMessageSeverity = severity;
                existingOne.ButtonAction = buttonAction;
                // The button is visible only when the text left after translation is non-empty.
                existingOne.ButtonVisible = !String.IsNullOrEmpty(buttonContent);
                existingOne.URL = url;
            }       
            else
            {

                // create new one
                var bannerMessage = new BannerMessage()
                {
                    Key = key,
                    BannerMessageSeverity = severity,
                    Message = message,
                    ButtonAction = buttonAction,
                    ButtonContent = buttonContent,
                    ButtonVisible = !String.IsNullOrEmpty(buttonContent),
                    URL = url
                };

                // New entries go to the end, so the message already shown stays current until it
                // is removed.
                Messages.Add(bannerMessage);
            }

            // notify ui to refresh
            NotifyPropertyChanged(() => CurrentMessage);
        }

        /// <summary>
        /// An unknown key changes nothing, but the CurrentMessage notification is still raised.
        /// </summary>
        public void RemoveBannerMessage(string key)
        {
            var existingOne = Messages.FirstOrDefault(x => x.Key == key);

            if (existingOne != null)
                Messages.Remove(existingOne);

            // notify ui to refresh
            NotifyPropertyChanged(() => CurrentMessage);
        }

        public BannerMessage CurrentMessage
        {
            get
            {
                // Null when Messages is empty.
                return Messages.FirstOrDefault();
            }
        }
    }
}
