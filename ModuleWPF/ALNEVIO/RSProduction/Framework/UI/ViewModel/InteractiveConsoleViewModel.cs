/*
 * Backs an interactive Python console. Text from a PythonCodeEditorViewModel gets an optional
 * block of imports in front of it. The result runs either locally through IPythonHost or on a hub
 * through the resolved IDataStore, and the outcome lands in ConsoleText. In local runs, sys.stdout
 * and sys.stderr are pointed at this object, and its write method appends output and holds back UI
 * notifications until writes pause. The editor text is restored from a backup file at construction
 * and written back each time PrepareScript runs. The instance registers with
 * InteractiveConsoleNLogTarget and unregisters in Dispose, so nothing there keeps a reference to
 * it.
 */
using ALNEVIO.RSProduction.Framework.Infrastructure;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.Scripting;
using ALNEVIO.RSProduction.Framework.UI.Data;
using ALNEVIO.RSProduction.Framework.UI.Model;
using Unity;
using Unity.Resolution;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    public class InteractiveConsoleViewModel : ViewModelBase
    {
        public bool softspace;
        private IUnityContainer container;
        private IEnvironment environment;
        private string error;
        private ILog log;
        private IPythonHost python;
        private PythonCodeEditorViewModel pythonEditorViewModel;
        private bool remoteAllowUnsecureExecution;
        private long remoteInstallation;
        private string remotePassword;
        private string remoteUrl;
        private string remoteUsername;

        /// <summary>
        /// While false, write drops any output chunk that contains the text "obsolete".
        /// </summary>
        public bool showObsoloteWarnings = false;

        private bool autoImport = true;
        private string consoleText = "";
        private bool remoteExecution = false;
        /// <summary>
        /// Cancellation source of the newest pending notification from write. Each write cancels it
        /// and replaces it.
        /// </summary>
        private CancellationTokenSource waiter = new CancellationTokenSource();
        
        public InteractiveConsoleViewModel(IUnityContainer container, IEnvironment environment, ILog log) : base(container)
        {
            this.container = container;
            this.environment = environment;

            this.log = log;

            python = container.Resolve<IPythonHost>();

            // The editor is created with an empty "python" argument. Its text is filled from the
            // backup below.
            pythonEditorViewModel = container.Resolve<PythonCodeEditorViewModel>(new ParameterOverride("python", ""));

            var localDataStore = this.container.Resolve<ILocalDataStore>();
            // The remote target fields start with the installation and server address stored
            // locally. Username and password start null.
            RemoteInstallation = localDataStore.StoredInstallationID;
            RemoteUrl = localDataStore.MetaServerAddress;

            Execute = new GalaSoft.MvvmLight.Command.RelayCommand(ExecuteScriptAction);
            ToClipBoard = new GalaSoft.MvvmLight.Command.RelayCommand(ToClipBoardAction);

            pythonEditorViewModel.Python = TryRestoreScript();

            // Registers with the log target; Dispose unregisters.
            InteractiveConsoleNLogTarget.RegisterConsole(this);
        }

        public bool AutoImport
        {
            get { return autoImport; }
            set
            {
                if (value != autoImport)
                {
                    autoImport = value;
                    NotifyPropertyChanged(() => AutoImport);
                }
            }
        }

        /// <summary>
        /// The setter notifies on every assignment. write instead changes the field directly and
        /// notifies later from a background task.
        /// </summary>
        public string ConsoleText
        {
            get
            {
                return consoleText;
            }
            set
            {
                consoleText = value;
                NotifyPropertyChanged(() => ConsoleText);
            }
        }

        public string Error
        {
            get
            {
                return error;
            }
            set
            {
                if (error != value)
                {
                    error = value;
                    NotifyPropertyChanged(() => Error);
                }
            }
        }

        public GalaSoft.MvvmLight.Command.RelayCommand Execute { get; set; }

        public PythonCodeEditorViewModel PythonEditorViewModel
        {
            get
            {
                return pythonEditorViewModel;
            }
            set
            {
                pythonEditorViewModel = value;
            }
        }

        public bool RemoteAllowUnsecureExecution
        {
            get => remoteAllowUnsecureExecution;

            set
            {
                if (value != remoteAllowUnsecureExecution)
                {
                    remoteAllowUnsecureExecution = value;
                    NotifyPropertyChanged(nameof(RemoteAllowUnsecureExecution));
                }
            }
        }

        public bool RemoteExecution
        {
            get
            {
                return remoteExecution;
            }
            set
            {
                remoteExecution = value;
                NotifyPropertyChanged(() => RemoteExecution);
            }
        }

        public long RemoteInstallation
        {
            get
            {
                return remoteInstallation;
            }
            set
            {
                remoteInstallation = value;
                NotifyPropertyChanged(() => RemoteInstallation);
            }
        }

        public string RemotePassword
        {
            get
            {
                return remotePassword;
            }
            set
            {
                remotePassword = value;
                NotifyPropertyChanged(() => RemotePassword);
            }
        }

        public string RemoteUrl
        {
            get
            {
                return remoteUrl;
            }
            set
            {
                remoteUrl = value;
                NotifyPropertyChanged(() => RemoteUrl);
            }
        }

        public string RemoteUsername
        {
            get
            {
                return remoteUsername;
            }
            set
            {
                remoteUsername = value;
                NotifyPropertyChanged(() => RemoteUsername);
            }
        }

        public GalaSoft.MvvmLight.Command.RelayCommand ToClipBoard { get; set; }

        /// <summary>
        /// Appends output from Python once PrepareScript has pointed sys.stdout and sys.stderr at
        /// this object. Null or empty chunks are ignored.
        /// </summary>
        public void write(string output)
        {
            if (string.IsNullOrEmpty(output))
                return;

            if (!showObsoloteWarnings && output.Contains("obsolete"))
                return;

            // write to console
            consoleText += output;

            // delay notification to ui with 100 ms, re-starting timer for every write
            // cancel last waiter
            waiter.Cancel();

            // start a new one to replace it
            waiter = new CancellationTokenSource();

            // Captured so each task checks the source it was created with, not whichever one later
            // writes put in the field. Example: writes at 0 ms and 30 ms. The first task wakes at
            // 100 ms, finds its source cancelled and does nothing. The second wakes at 130 ms and
            // raises one notification.
            var myWaiter = waiter;

            Task.Run(() =>
            {
                // artificial delay
                System.Threading.Thread.Sleep(100);

                if(!myWaiter.IsCancellationRequested)
                {
                    // Once the text passes 800 × 1024 × 1024 = 838,860,800 characters, it is
                    // replaced by just this chunk.
                    if (consoleText.Length > (800 * 1024 * 1024))
                        consoleText = output;

                    // notify gui
                    NotifyPropertyChangedGUI(nameof(ConsoleText));
                }
            });
        }

        /// <summary>
        /// Removes the registration made in the constructor before the base cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // ensure nothing is referenced from python any more so script can be disposed
            InteractiveConsoleNLogTarget.UnregisterConsole(this);
            
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs on the calling thread. A fresh console scope receives this object as myStdOut, plus
        /// the environment and the container, which the redirect lines and the user's code can
        /// refer to.
        /// </summary>
        private void ExecuteLocal()
        {
            try
            {
                // Cleared first so that output from write during the run comes before the result
                // block added at the end.
                ConsoleText = "";
                
                var result = "[no result]";
                var resultType = "[none]";

                var scope = python.CreateConsoleScope();

                scope.SetVariable("myStdOut", this);
                scope.SetVariable("_environment", environment);
                scope.SetVariable("_container", container);

                string script = PrepareScript();

                object resultObject = python.ExecuteExpression(script, scope);

                if (resultObject != null)
                {

                    resultType = resultObject.GetType().ToString();

                    // Strings are IEnumerable but are left out so they print whole, not char by
                    // char. Example: a list holding "a" and "b" prints as "0: a" and "1: b". A
                    // null element prints as just its index.
                    if (typeof(IEnumerable).IsAssignableFrom(resultObject.GetType()) && resultObject.GetType() != typeof(string))
                    {
                        try
                        {
                            StringBuilder sb = new StringBuilder();

                            // add text
                            int i = 0;
                            foreach (var loopObject in resultObject as IEnumerable)
                            {
                                sb.AppendLine($"{i++}: {loopObject?.ToString()}");
                            }
                            result = sb.ToString();
                        }
                        catch
                        {
                            // If enumeration fails partway, the partial lines are discarded and
                            // the object's ToString is shown instead.
                            result = resultObject.ToString();
                        }
                    }
                    else
                    {
                        result = resultObject.ToString();
                    }
                }

                ConsoleText += $"Type of result: {resultType}\nResult:\n{result}";
            }
            catch (Exception ex)
            {
                // The exception text is appended after any output already written, so partial
                // prints stay visible.
                ConsoleText += $"Error:\nError description:\n{ex}";
            }
        }

        /// <summary>
        /// The script is prepared on the calling thread, which also saves the backup. The hub call
        /// runs on a worker task. store is dynamic, so RunScriptOnHub is bound at run time, and a
        /// binding failure is thrown inside the try and ends up as the error text.
        /// </summary>
        private void ExecuteRemote()
        {
            string script = PrepareScript();

            dynamic store = container.Resolve<DataRepositoryShared.Syncronization.IDataStore>();

            ConsoleText = "... waiting for response from remote execution ... ";

            Task.Run(() =>
            {
                try
                {
                    // The remote properties are read on the worker thread when the task runs, not
                    // when the command fires.
                    dynamic result = store.RunScriptOnHub(RemoteUrl, RemoteUsername, RemotePassword, RemoteInstallation, 
                        script, RemoteAllowUnsecureExecution);

                    // The result goes back through the dispatcher because ConsoleText is bound to
                    // the UI.
                    container.Resolve<IDispatcherHelper>().Invoke(() =>
                    {
                        ConsoleText = (string)result;
                    });
                }
                catch (Exception ex)
                {
                    container.Resolve<IDispatcherHelper>().Invoke(() =>
                    {
                        ConsoleText = "Error when trying to execute remote\n" + ex.ToString();
                    });
                }
            });
        }

        private void ExecuteScriptAction()
        {
            if (RemoteExecution)
                ExecuteRemote();
            else
                ExecuteLocal();
        }

        /// <summary>
        /// One backup per installation and startup module. Example: installation 42 with module M
        /// gives InteractiveConsoleBackup-42-M.py in the current data directory.
        /// </summary>
        private string GetConsoleBackupFilename()
        {
            var localDataStore = container.Resolve<ILocalDataStore>();

            // path where scripts are stored
            return Path.Combine(localDataStore.GetCurrentDataDirectory(), $"InteractiveConsoleBackup-{localDataStore.StoredInstallationID}-{localDataStore.StartupModule}.py");
        }

        /// <summary>
        /// Builds the text that is run: the prefix, one newline, then the editor text. For local
        /// runs the redirect lines are added even when AutoImport is false. In that case the result
        /// starts with a newline, then the three redirect lines, then the script.
        /// </summary>
        private string PrepareScript()
        {
            string script = pythonEditorViewModel.Python;

            // imports
            string[] defaultImports = new string[]{"import System",
                                                   "import clr",
                                                   "clr.ImportExtensions(System.Linq)",
                                                   "from System import *",
                                                   "from DataRepositoryShared import *",
                                                   "from ALNEVIO.RSProduction.Framework.Data.Model import *" };

            string imports = "";

            if (AutoImport)
                imports = string.Join("\n", defaultImports);

            // remote execution is different target, local target is printed to console directly
            if (!RemoteExecution)
                imports += "\nimport sys\nsys.stdout=myStdOut\nsys.stderr=myStdOut";

            string generatedScript = imports + "\n" + script;

            // script is stored last successfully executed version (where exceptions on execution are NOT considered as execution attempts)
            TrySaveScript(script);

            return generatedScript;
        }

        private void ToClipBoardAction()
        {
            Clipboard.SetText(ConsoleText);
        }

        /// <summary>
        /// Returns an empty string when no backup exists or reading fails. Failures are logged, not
        /// thrown, so construction goes on.
        /// </summary>
        private string TryRestoreScript()
        {
            // start with empty script
            string script = "";

            // try load previous script
            try
            {
                if (File.Exists(GetConsoleBackupFilename()))
                {
                    script = File.ReadAllText(GetConsoleBackupFilename());
                }
            }
            catch (Exception ex)
            {
                // log os errors that generates exceptions (that should not)
                log.UnhandledException(ex, "TryRestoreScript");
            }

            // return the sript (can be empty)
            return script;
        }

        /// <summary>
        /// Write failures are only logged, so execution goes ahead even when the backup cannot be
        /// saved.
        /// </summary>
        private void TrySaveScript(string script)
        {
            try
            {
                File.WriteAllText(GetConsoleBackupFilename(), script);
            }
            catch (Exception ex)
            {
                log.UnhandledException(ex, "TrySaveScript");
            }
        }
    }
}
