/*
 * Turns synchronization status messages from the messenger into two indicator colors, a count and
 * a summary text. The constructor registers SyncStatusChanged, which hands each message to the
 * dispatcher. UpdateSyncStatus then copies the message's counters into fields and picks the sync
 * count and color by priority: errors first, then overdue changes, then pending changes, then OK.
 * SyncStatusSummary holds no stored value and is rebuilt from those fields on every read, so
 * UpdateSyncStatus raises its change notification itself after the fields are updated.
 */
using GalaSoft.MvvmLight;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.UI.Model;
using ALNEVIO.RSProduction.Utils.Time;
using Unity;
using System.Windows.Media;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    public class ClientStatusViewModel : ViewModelBase
    {
        private IUnityContainer _container;
        private IEnvironment _env;
        private Color _syncStatusColor;
        private Color _connectionStatusColor;
        private long _syncStatusNumber;
        private IMessenger _messenger;
        private IDispatcherHelper _dispatcher;

        /// <summary>
        /// Values from the latest message with LocalOnly false. They drive both the priority choice
        /// and the summary text.
        /// </summary>
        private long _numberOfPendingChanges;
        private long _numberOfErrorChanges;
        private long _numberOfOverdueChanges;
        private long _longestOverdueSeconds;

        /// <summary>
        /// Stays true until the first message with LocalOnly false arrives. Local-only messages
        /// never clear it.
        /// </summary>
        private bool _postInit = true;
        private bool _localOnly = false;

        /// <summary>
        /// Grey shown before any non-local status has been processed.
        /// </summary>
        readonly Color SyncStatusPostInitColor = Color.FromArgb(255, 136, 136, 136);
        readonly Color LocalModelSyncStatusColor = Color.FromArgb(255, 45, 64, 137);
        readonly Color LocalModelConnectionStatusColor = Color.FromArgb(255, 255, 72, 133);
        readonly Color SyncStatusOkColor = Color.FromArgb(255, 48, 140, 48);
        /// <summary>
        /// The overdue color and ConnectionFailColor have the same ARGB value, and so do
        /// SyncStatusOkColor and ConnectionOKColor. The indicators cannot be told apart by color
        /// alone in those states.
        /// </summary>
        readonly Color SyncStatusOverdueColor = Color.FromArgb(255, 234, 210, 80);
        readonly Color SyncStatusPendingColor = Color.FromArgb(255, 64, 161, 213);
        readonly Color SyncStatusErrorColor = Color.FromArgb(255, 205, 47,47);
        readonly Color ConnectionOKColor = Color.FromArgb(255, 48, 140, 48);
        readonly Color ConnectionFailColor = Color.FromArgb(255, 234, 210, 80);
        private bool _connectionOK = true;

        public ClientStatusViewModel(IUnityContainer container,
            IMessenger messenger,
            IDispatcherHelper dispatcher) : base(container)
        {
            _container = container;
            _messenger = messenger;
            _dispatcher = dispatcher;

            // Initial state: grey sync color, count zero and the connection shown as OK until a
            // message says otherwise.
            _syncStatusColor = SyncStatusPostInitColor;
            _env = container.Resolve<IEnvironment>();
            _connectionStatusColor = ConnectionOKColor;
            // wire up sync events
            _messenger.Register<DataRepositoryShared.Syncronization.RSClient.SyncStatusMessage>(this, SyncStatusChanged);
        }

        /// <summary>
        /// The update runs through IDispatcherHelper.Invoke, so the bound properties change via the
        /// dispatcher and not on whatever thread the messenger calls back on.
        /// </summary>
        private void SyncStatusChanged(DataRepositoryShared.Syncronization.RSClient.SyncStatusMessage statusMessage)
        {
            _dispatcher.Invoke(() => UpdateSyncStatus(statusMessage));
        }

        private void UpdateSyncStatus(DataRepositoryShared.Syncronization.RSClient.SyncStatusMessage statusMessage)
        {
            // In local-only mode the counters and the connection flag from the message are not
            // copied, so the fields keep values from any earlier non-local message. The summary
            // ignores them in this mode because it returns fixed text.
            _localOnly = statusMessage.LocalOnly;

            if(_localOnly == true)
            {
                ConnectionStatusColor = LocalModelConnectionStatusColor;
                SyncStatusColor = LocalModelSyncStatusColor;

                SyncStatusNumber = 0;

                NotifyPropertyChanged(() => SyncStatusSummary);
            }
            else
            {
                _numberOfPendingChanges = statusMessage.NumberOfPendingChanges;
                _numberOfErrorChanges = statusMessage.NumberOfErrorChanges;
                _numberOfOverdueChanges = statusMessage.NumberOfOverdueChanges;
                _longestOverdueSeconds = statusMessage.LongestChangeDelaySeconds;
                _connectionOK = statusMessage.ConnectionActive;

                // Priority example: 2 errors, 5 overdue and 9 pending give count 2 with the error
                // color. 0 errors, 0 overdue and 9 pending give count 9 with the pending color.
                // All zero gives count 0 with the OK color.
                if (_numberOfErrorChanges > 0)
                {
                    SyncStatusNumber = _numberOfErrorChanges;
                    SyncStatusColor = SyncStatusErrorColor;
                }
                else if (_numberOfOverdueChanges > 0)
                {
                    SyncStatusNumber = _numberOfOverdueChanges;
                    SyncStatusColor = SyncStatusOverdueColor;
                }
                else if (_numberOfPendingChanges > 0)
                {
                    SyncStatusNumber = _numberOfPendingChanges;
                    SyncStatusColor = SyncStatusPendingColor;
                }
                else
                {
                    SyncStatusNumber = 0;
                    SyncStatusColor = SyncStatusOkColor;
                }

                if (_connectionOK == true)
                {
                    ConnectionStatusColor = ConnectionOKColor;
                }
                else
                {
                    ConnectionStatusColor = ConnectionFailColor;
                }

                // From here on the summary drops its loading line and the sync color no longer
                // returns to grey.
                _postInit = false;

                // Needed because the color and number setters notify only their own properties.
                NotifyPropertyChanged(() => SyncStatusSummary);
            }
        }

        public Color SyncStatusColor
        {
            get
            {
                return _syncStatusColor;
            }
            set
            {
                // Notifies only on an actual change, so repeated messages with the same state
                // raise no notification.
                if (value != _syncStatusColor)
                {
                    _syncStatusColor = value;
                    NotifyPropertyChanged(() => SyncStatusColor);
                }
            }
        }

        public Color ConnectionStatusColor
        {
            get
            {
                return _connectionStatusColor;
            }
            set
            {
                if (value != _connectionStatusColor)
                {
                    _connectionStatusColor = value;
                    NotifyPropertyChanged(() => ConnectionStatusColor);
                }
            }
        }

        public long SyncStatusNumber
        {
            get
            {
                return _syncStatusNumber;
            }
            set
            {
                if (value != _syncStatusNumber)
                {
                    _syncStatusNumber = value;
                    NotifyPropertyChanged(() => SyncStatusNumber);
                }
            }
        }

        /// <summary>
        /// Example: 3 pending, 0 errors and 1 overdue with a longest delay of 90 seconds, after
        /// init and while connected. The text is the pending line with 3, the delayed line with 1,
        /// the longest-delay line in parentheses, a blank line, then the connection-OK text.
        /// </summary>
        public string SyncStatusSummary
        {
            get
            {
                if(_localOnly == true)
                {
                    // A fixed literal that does not go through GetLanguageString.
                    return "(local - no changes)";
                }
                else
                {
                    var textMessage = "";
                    var dataDelaysOrErrors = false;

                    // pending changes
                    if (_numberOfPendingChanges > 0)
                    {
                        // The whole string, key and texts included, goes to GetLanguageString,
                        // which decides the output. The count and a newline are appended after it.
                        textMessage += _env.GetLanguageString("STATUS_PENDING_CHANGES:sv-SE|Pågående sparningar:|en-EN|Pending changes:") + " " + _numberOfPendingChanges + "\n";
                        dataDelaysOrErrors = true;
                    }

                    // error saving
                    if (_numberOfErrorChanges > 0)
                    {
                        textMessage += _env.GetLanguageString("STATUS_ERROR_CHANGES:sv-SE|Misslyckade sparningar:|en-EN|Failed changes:") + " " + _numberOfErrorChanges + "\n";
                        dataDelaysOrErrors = true;
                    }

                    // overdue changes
                    if (_numberOfOverdueChanges > 0)
                    {
                        textMessage += _env.GetLanguageString("STATUS_OVERDUE_CHANGES:sv-SE|Försenade sparningar:|en-EN|Delayed changes:") + " " + _numberOfOverdueChanges + "\n";
                        // The seconds are cast to double for the FormatTimeSpan extension. This
                        // line appears only together with a non-zero overdue count.
                        textMessage += "(" + _env.GetLanguageString("STATUS_OVERDUE_LONGEST:sv-SE|Längsta väntetid:|en-EN|Longest delay:") + " " + ((double)_longestOverdueSeconds).FormatTimeSpan() + ")\n";
                        dataDelaysOrErrors = true;
                    }

                    // Separates the change lines from the loading and connection lines with one
                    // blank line.
                    if (dataDelaysOrErrors == true)
                    {
                        textMessage += "\n";
                    }


                    // Shown until the first non-local status message clears _postInit.
                    if (_postInit == true)
                    {
                        textMessage += _env.GetLanguageString("STATUS_POST_INIT:sv-SE|Laddar resterande data..|en-EN|Loading remaining data...");
                        textMessage += "\n\n";
                    }

                    // connectivity
                    if (_connectionOK == true)
                    {
                        textMessage += _env.GetLanguageString("STATUS_CONNECTION_OK:sv-SE|Ansluten till server|en-EN|Connection OK");
                    }
                    else
                    {
                        textMessage += _env.GetLanguageString("STATUS_CONNECTION_BAD:sv-SE|Ingen anslutning till servern|en-EN|No connection with server");
                    }

                    return textMessage;
                }
            }
        }
    }
}
