/*
 * Holds the worker's connection, delay, proxy and directory settings and persists them as XML.
 * Load deserializes the file when it exists or falls back to field defaults. It then records the
 * file name in Settingspath so Save writes back to the same place. Save serializes through the
 * property getters, so the clamped delays and the ProxyAddress fallback are what reach the file.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using ALNEVIO.RSProduction.Framework.Infrastructure;
using System.Runtime.Serialization;
using PriroRia.Data;

namespace Component.ButlerService
{
    [Serializable]
    public class ServerButlerSettings:IButlerSettings
    {
        bool _proxyEnabled = false;
        string _proxyAddress = "";
        int _proxyPort = 8080;
        /// <summary>
        /// XmlSerializer, used by Save and Load, ignores [DataMember]: it writes every public
        /// read/write property, marked or not.
        /// </summary>
        [DataMember]
        public bool ForwardProxyCredentials { get; set; } = false;
        
        int _checkForJobDelay = 15000;

        [DataMember]
        public int CheckForJobDelay
        {
            // Reads never go below _minConnectDelay: a stored 1000 returns 5000, and a stored
            // 15000 returns 15000. The raw field keeps whatever was set.
            get
            {
                return Math.Max(_checkForJobDelay, _minConnectDelay);
            }
            set
            {
                _checkForJobDelay = value;
            }
        }


        int _tryConnectButlerDelay = 30000;
        [DataMember]
        public int TryConnectButlerDelay
        {
            // Same floor as CheckForJobDelay. Save writes the clamped value, so a value below 5000
            // is stored on disk as 5000.
            get
            {
                return Math.Max(_tryConnectButlerDelay, _minConnectDelay);
            }
            set
            {
                _tryConnectButlerDelay = value;
            }
        }


        Guid? _instanceID = null;
        [DataMember]
        public Guid? InstanceID
        {
            get
            {
                return _instanceID;
            }
            set
            {
                _instanceID = value;
            }
        }


        string _jobServerUrl = "";
        public string JobServerUrl
        {
            get
            {
                return _jobServerUrl;
            }
            set
            {
                _jobServerUrl = value;
            }
        }


        /// <summary>
        /// WorkingDirectory and TempDirectory both default to the process temp path when no file
        /// value overrides them.
        /// </summary>
        string _workingDirectory = System.IO.Path.GetTempPath();
        [DataMember]
        public string WorkingDirectory
        {
            get
            {
                return _workingDirectory;
            }
            set
            {
                _workingDirectory = value;
            }
        }


        string _tempDirectory = System.IO.Path.GetTempPath();
        [DataMember]
        public string TempDirectory
        {
            get
            {
                return _tempDirectory;
            }
            set
            {
                _tempDirectory = value;
            }
        }


        /// <summary>
        /// Load overwrites this with the file it actually read, even if the XML held a different
        /// path. Save writes to this path.
        /// </summary>
        string _settingspath = @"LocalStorage/ButlerSettings.xml";
        public string Settingspath
        {
            get
            {
                return _settingspath;
            }
            set
            {
                _settingspath = value;
            }
        }


        string _butlerName = "";
        public string ButlerName
        {
            get
            {
                return _butlerName;
            }
            set
            {
                _butlerName = value;
            }
        }


        int _timeBetweenAliveMessages = 60000;
        [DataMember]
        public int TimeBetweenAliveMessages
        {
            get
            {
                return _timeBetweenAliveMessages;
            }
            set
            {
                _timeBetweenAliveMessages = value;
            }
        }


        string _installation = "";
        public string Installation
        {
            get
            {
                return _installation;
            }
            set
            {
                _installation = value;
            }
        }


        /// <summary>
        /// ButlerService.SetButlerSettings replaces this default with the server's terminal type.
        /// </summary>
        string _terminalType = "Standalone installation";
        [DataMember]
        public string TerminalType
        {
            get
            {
                return _terminalType;
            }
            set
            {
                _terminalType = value;
            }
        }


        string _version = "N/A";
        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }


        bool _watchdogIsActive = false;
        public bool WatchdogIsActive
        {
            get
            {
                return _watchdogIsActive;
            }
            set
            {
                _watchdogIsActive = value;
            }
        }

        public bool ProxyEnabled
        {
            get
            {
                return _proxyEnabled;
            }
            set
            {
                _proxyEnabled = value;
            }
        }

        public string ProxyAddress
        {
            get
            {
                if (String.IsNullOrWhiteSpace(_proxyAddress))
                {
                    return JobServerUrl;
                }
                else
                {
                    return _proxyAddress;
                }
            }
            set
            {
                _proxyAddress = value;
            }
        }

        public int ProxyPort
        {
            get
            {
                return _proxyPort;
            }
            set
            {
                _proxyPort = value;
            }
        }



        /// <summary>
        /// Fixed floor for both connection delays. It is private, so it is neither configurable nor
        /// serialized.
        /// </summary>
        int _minConnectDelay = 5000;

        /// <summary>
        /// File.Create replaces any existing file at Settingspath. A relative path resolves against
        /// the current working directory.
        /// </summary>
        public void Save()
        {

            XmlSerializer ser = new XmlSerializer(typeof(ServerButlerSettings));
            using (var stream = File.Create(_settingspath))
            {
                ser.Serialize(stream, this);
            }
        }

        /// <summary>
        /// DTD processing is prohibited and no resolver is set, so the reader fetches no external
        /// entities. A missing file yields defaults rather than an error, while a malformed file
        /// throws from Deserialize.
        /// </summary>
        public static IButlerSettings Load(string filename)
        {
            IButlerSettings ret;
            if (File.Exists(filename))
            {
                XmlSerializer ser = new XmlSerializer(typeof(ServerButlerSettings));
                using (var stream = File.OpenRead(filename))
                using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    ret = ser.Deserialize(reader) as ServerButlerSettings;
                }
            }
            else
            {
                ret = new ServerButlerSettings();
            }
            ret.Settingspath = filename;
            return ret;
        }
    }
}
