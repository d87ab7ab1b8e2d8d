/*
 * Service application that hosts the message transport. BeforeRun builds a PostBoxManager, its
 * post box handlers and one TCP listener per ListenOn entry. Run installs the discovery
 * advertisers, starts a monitor on the command post box and idles until the quit handle is
 * signalled. AfterRun disposes the advertisers, the listeners and the manager in that order.
 * Messages arriving at the command post box run as commands through ReceivedMessage. Changes to
 * the network-related settings do not restart the service; they make the manager re-check its
 * clients instead.
 */
using System;
using System.Collections;
using EPO.Framework;
using EPO.Framework.Application;
using EPO.Framework.Objects;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Commands;
using EPO.Framework.Settings;
using EPO.Framework.Console;
using System.ComponentModel;
using EPO.Framework.Net;
using System.Security.Cryptography;
using EPO.Framework.Log;
using EPO.Framework.Threading;

namespace RalviVio
{
    [ShortTypeName ("RalviVio")]
    [Description ("EPO Message Transport")]
    public class RalviVio : ServiceApplication, IPostBoxMonitorMessageHandler
    {
        /// <summary>
        /// Post box watched for incoming command messages; the second name is handed to the monitor
        /// as its error post box.
        /// </summary>
        private static readonly string CommandPostBox = "Commands/RalviVio";
        private static readonly string CommandPostBoxErrors = "Commands/RalviVio/Errors";

        /// <summary>
        /// Set to the running instance for the duration of Run and cleared in its finally block.
        /// </summary>
        static RalviVio service = null;

        public RalviVio ()
        {
        }

        public override string ServiceComment
        {
            get
            {
                return "Regulates all communication between the EPO components";
            }
        }

        /// <summary>
        /// Passed to PostBoxManager.WriteDebugOutput on each console-mode tick.
        /// </summary>
        private int consoleDebugOutputLevel = 0;
        [Field]
        public int ConsoleDebugOutputLevel
        {
            get
            {
                return consoleDebugOutputLevel;
            }
            set
            {
                consoleDebugOutputLevel = value;
            }
        }

        /// <summary>
        /// When non-empty, BeforeRun writes it to a local-machine registry value before starting.
        /// </summary>
        private string updateLocalConnectionString = null;
        [Field]
        public string UpdateLocalConnectionString
        {
            get
            {
                return updateLocalConnectionString;
            }
            set
            {
                updateLocalConnectionString = value;
            }
        }

        /// <summary>
        /// Defaults to one endpoint on IPAddress.Any port 7472; BeforeRun creates a TcpListener for
        /// each entry.
        /// </summary>
        private ListenOn[] listenOn = new ListenOn[] { new ListenOn () };
        [Field]
        public ListenOn[] ListenOn
        {
            get
            {
                return listenOn;
            }
            set
            {
                listenOn = value;
            }
        }

        /// <summary>
        /// Default discovery settings: port 7472 on the locator's default multicast address.
        /// </summary>
        private static MessageServicesLocatorSettings[] CreateDefaultDiscoverOn ()
        {
            MessageServicesLocatorSettings[] defaultDiscoverOn = new MessageServicesLocatorSettings[] { new MessageServicesLocatorSettings (7472) };
            defaultDiscoverOn[0].MulticastAddress = MessageServicesLocator.DefaultMulticastAddress;
            return defaultDiscoverOn;
        }

        private MessageServicesLocatorSettings[] discoverOn = CreateDefaultDiscoverOn ();
        [Field]
        public MessageServicesLocatorSettings[] DiscoverOn
        {
            get
            {
                return discoverOn;
            }
            set
            {
                discoverOn = value;
            }
        }

        /// <summary>
        /// Default advertiser settings mirroring the discovery defaults: port 7472 on the default
        /// multicast address.
        /// </summary>
        private static MessageServicePublisherSettings[] CreateDefaultDiscoverableOn ()
        {
            MessageServicePublisherSettings[] defaultDiscoverableOn = new MessageServicePublisherSettings[] { new MessageServicePublisherSettings (7472) };
            defaultDiscoverableOn[0].MulticastAddress = MessageServicesLocator.DefaultMulticastAddress;
            return defaultDiscoverableOn;
        }

        private MessageServicePublisherSettings[] discoverableOn = CreateDefaultDiscoverableOn ();
        [Field]
        public MessageServicePublisherSettings[] DiscoverableOn
        {
            get
            {
                return discoverableOn;
            }
            set
            {
                discoverableOn = value;
            }
        }

        /// <summary>
        /// When false, BeforeRun empties DiscoverOn and DiscoverableOn, so Run installs no
        /// advertisers.
        /// </summary>
        private bool autoDiscover = false;
        [Field]
        public bool AutoDiscover
        {
            get
            {
                return autoDiscover;
            }
            set
            {
                autoDiscover = value;
            }
        }

        private PostBoxManager pbm = null;
        private TcpListener[] listeners = null;

        /// <summary>
        /// The base call may request a restart; these four network-related settings names override
        /// that with false. Every settings change still signals the manager, through a local copy
        /// so a concurrent AfterRun nulling pbm cannot cause a null dereference here.
        /// </summary>
        public override void SettingsHaveChanged (SettingsVersion newSettings, ref bool restartService)
        {
            base.SettingsHaveChanged (newSettings, ref restartService);

            if (newSettings.IsName (NetworkSettingsManager.ResolveSettingsName))
            {
                restartService = false;
            }

            if (newSettings.IsName (NetworkSettingsManager.AvailableSettingsName))
            {
                restartService = false;
            }

            if (newSettings.IsName (NetworkSettingsManager.NetworkSettingsName))
            {
                restartService = false;
            }

            if (newSettings.IsName (NetworkSettingsManager.MessageServiceSettingsName))
            {
                restartService = false;
            }

            PostBoxManager pbmTmp = pbm;
            if (pbmTmp != null)
            {
                pbmTmp.SignalCheckIfClientsNeedNotifying ();
            }
        }

        private void DoUpdateLocalConnectionString ()
        {
            using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey (@"Software\The Early Warning Company\EPO"))
            {
                subkey.SetValue ("MsgSvcConnectionString", UpdateLocalConnectionString);
            }
        }

        protected override void BeforeRun ()
        {
            pbm = null;
            listeners = null;

            // Failures writing the registry value are logged and startup continues.
            if (UpdateLocalConnectionString != null && UpdateLocalConnectionString != "")
            {
                try
                {
                    DoUpdateLocalConnectionString ();
                }catch (Exception ex)
                {
                    EPOApp.LogE ("Error updating local connection string: {0}", ex);
                }
            }

            base.BeforeRun ();

            // Runs after base.BeforeRun, so this override replaces whatever the base startup
            // loaded into the two discovery lists.
            if(!AutoDiscover)
            {
                DiscoverableOn = new MessageServicePublisherSettings[] { };
                DiscoverOn = new MessageServicesLocatorSettings[] { };
            }
            // All handlers and listeners below are built on this manager, so it must exist before
            // any of them.
            pbm = new PostBoxManager (this);

            // Three InBox handlers start, and one each of the other handler types.
            new PostBoxHandlers.InBox (pbm).Start ();
            new PostBoxHandlers.InBox (pbm).Start ();
            new PostBoxHandlers.InBox (pbm).Start ();
            new PostBoxHandlers.SplitProtocol (pbm).Start ();
            new PostBoxHandlers.HaltProtocol (pbm).Start ();
            new PostBoxHandlers.HaltCommands (pbm).Start ();
            new PostBoxHandlers.CommandPostBoxHandler (pbm).Start ();
            new PostBoxHandlers.TcpProtocol (pbm).Start ();
            new PostBoxHandlers.ResolveProtocol (pbm).Start ();

            ArrayList lis = new ArrayList ();
            ListenOn curLo = null;
            // curLo records the endpoint being created, so the error message names the one that
            // failed.
            try
            {
                foreach (ListenOn l in listenOn)
                {
                    curLo = l;
                    lis.Add (new TcpListener (pbm, l));
                }
            }catch (Exception ex)
            {
                foreach (TcpListener l in lis)
                {
                    try
                    {
                        l.Dispose ();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    pbm.Dispose ();
                }
                catch
                {
                }
                // curLo stays null only if the loop failed before reaching its first entry, for
                // example when listenOn is null; then the original exception is rethrown
                // unchanged.
                if (curLo != null)
                {
                    throw new ApplicationException (string.Format ("Unable to listen on {0}: {1}", curLo, ex.Message), ex);
                }
                else
                {
                    throw;
                }
            }

            listeners = (TcpListener[]) lis.ToArray (typeof (TcpListener));

            // Signals the network manager only after all listeners exist.
            NetworkManager netMgr = pbm.NetworkManager;
            if (netMgr != null)
            {
                netMgr.SignalLoaded ();
            }
        }

        /// <summary>
        /// Waits for the quit handle and returns 0 whether the loop ends normally or throws;
        /// exceptions are only written to output.
        /// </summary>
        protected override object Run ()
        {
            PostBoxMonitor monitor = new PostBoxMonitor ();
            monitor.Setup (CommandPostBox, CommandPostBoxErrors, this);
            try
            {
                service = this;
                try
                {
                    NetworkManager netMgr = pbm.NetworkManager;
                    if (netMgr != null)
                    {
                        // Discovery errors are logged without stopping the service, which keeps
                        // running without advertisers.
                        try
                        {
                            LocatorPublisher.SetDiscoverable (netMgr, DiscoverableOn);
                        }
                        catch (Exception ex)
                        {
                            EPOApp.LogE ("Error setting up the discoverable publishers: {0}", ex);
                        }
                    }

                    monitor.Start ();

                    int w = 1000;
                    int maxCount = 0;
                    bool gc = false;
                    // Console mode prints a status block every second and forces a full collection
                    // every 30 iterations, about every 30 seconds. Service mode waits up to 30
                    // seconds per pass and collects after each timeout.
                    while (true)
                    {
                        if (RunningMode == ServiceRunningMode.Console)
                        {
                            maxCount++;
                            if (maxCount >= 30)
                            {
                                maxCount = 0;
                                GC.Collect (GC.MaxGeneration);
                                gc = !gc;
                            }
                            using (new UsingForeColor (ConsoleColor.White))
                            {
                                Output.WriteLine ("Time: {0}", DateTime.Now.ToLongTimeString ());
                            }

                            pbm.WriteDebugOutput (ConsoleDebugOutputLevel);

                            Output.WriteLine ("---");

                            // Waiting on the quit handle doubles as the one-second delay and exits
                            // the loop as soon as it is signalled.
                            if (QuitWaitHandle.WaitOne (w, false))
                            {
                                break;
                            }
                            w = 1000;
                        }
                        else
                        {
                            if (QuitWaitHandle.WaitOne (30000, false))
                            {
                                break;
                            }
                            GC.Collect (GC.MaxGeneration);
                            gc = !gc;
                        }
                    }
                }
                finally
                {
                    // The finally block stops the command monitor and clears the static instance
                    // even if the loop throws.
                    monitor.AskToQuit ();
                    service = null;
                }
            }catch (Exception ex)
            {
                Output.WriteLine (ex);
            }
            return 0;
        }

        /// <summary>
        /// Advertisers stop first, then listeners, then the manager the listeners were built on.
        /// Each step swallows its own errors so the later steps still run and base.AfterRun is
        /// always reached.
        /// </summary>
        protected override void AfterRun ()
        {
            try
            {
                LocatorPublisher.StopAll ();
            }
            catch
            {
            }

            if (listeners != null)
            {
                foreach (TcpListener l in listeners)
                {
                    try
                    {
                        l.Dispose ();
                    }
                    catch
                    {
                    }
                }
                listeners = null;
            }

            if (pbm != null)
            {
                try
                {
                    pbm.Dispose ();
                }
                catch
                {
                }
                pbm = null;
            }

            base.AfterRun ();
        }

        #region IPostBoxMonitorMessageHandler Members

        /// <summary>
        /// Runs any MessageCommandData payload with the carrying message attached. Any other
        /// payload is logged by content type and dropped.
        /// </summary>
        public void ReceivedMessage (PostBoxMonitor monitor, string sourcePostBox, Message message)
        {
            using (LogHolder closer = new LogHolder (GetType ()))
            {
                MessageData messageContent = message.GetData ();
                MessageCommandData command = messageContent as MessageCommandData;
                if (command != null)
                {
                    // The command is given its carrying message before StartExecute runs.
                    command.ExecutingMessage = message;
                    command.StartExecute ();
                }
                else
                {
                    closer.LogE ("Unknown command message: {0}", message.ContentType);
                }
            }
        }

        /// <summary>
        /// Never retries and never stores an error message, leaving failed messages to the
        /// monitor's default handling.
        /// </summary>
        public bool ShouldRetryMessageOnError (PostBoxMonitor monitor, string sourcePostBox, ref Message message, out Message storedErrorMessage, ref bool waitWhileFurtherReading, Exception ex)
        {
            storedErrorMessage = null;
            return false;
        }

        #endregion
    }
}
