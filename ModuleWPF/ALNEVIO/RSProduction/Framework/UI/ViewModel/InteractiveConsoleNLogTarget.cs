/*
 * Copies NLog output to every registered interactive console. The first registration adds one
 * shared target to the current NLog configuration; later registrations only extend the console
 * list. Consoles must be registered after Log has set up the configuration, because a
 * configuration set later does not get the target.
 */
using NLog;
using NLog.Targets;
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.UI.ViewModel
{
    /// <summary>
    /// An NLog target that writes each log line to the registered interactive consoles.
    /// </summary>
    public class InteractiveConsoleNLogTarget : TargetWithLayout
    {
        private static readonly List<InteractiveConsoleViewModel> consoles = new List<InteractiveConsoleViewModel>();
        private static InteractiveConsoleNLogTarget target;

        public static void RegisterConsole(InteractiveConsoleViewModel console)
        {
            lock (consoles)
            {
                consoles.Add(console);
                // Without a configuration no target is made, and the next registration tries
                // again; once made, the target is never added again, even to a configuration set
                // later.
                if (target == null && LogManager.Configuration != null)
                {
                    target = new InteractiveConsoleNLogTarget();
                    LogManager.Configuration.AddRuleForAllLevels(target);
                    // Loggers that already exist pick up the new rule only after this call.
                    LogManager.ReconfigExistingLoggers();
                }
            }
        }

        public static void UnregisterConsole(InteractiveConsoleViewModel console)
        {
            // The target stays in the configuration and simply writes to fewer consoles, or to
            // none.
            lock (consoles)
                consoles.Remove(console);
        }

        protected override void Write(LogEventInfo logEvent)
        {
            InteractiveConsoleViewModel[] targets;
            lock (consoles)
                targets = consoles.ToArray();
            foreach (var console in targets)
                console.write(Layout.Render(logEvent) + "\n");
        }
    }
}
