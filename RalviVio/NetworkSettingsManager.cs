/*
 * Caches one named network settings object with a compact XML snapshot of it, detects edits by
 * comparing freshly serialized XML against that snapshot, and writes changes back through one
 * shared background job. The Settings property lazily fetches a SettingsVersion from
 * SettingsManager and then its Settings, taking the snapshot at load time. SaveIfNeeded compares a
 * caller's XML with the snapshot and, when they differ, records the pending XML and the version it
 * was based on, then queues this manager in the static checkSave list. SaveSettingsJob wakes every
 * five seconds, pushes each pending XML through SettingsManager.UpdateSettings and clears the
 * cached objects so the next read reloads. settingsLock guards per-instance state, checkSave's
 * monitor guards the queue, and versionNumber is bumped on content changes so callers can poll
 * HasChanged.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Text;

using EPO.Framework;
using EPO.Framework.Objects;
using EPO.Framework.Settings;
using EPO.Framework.Threading;

namespace RalviVio
{
    public sealed class NetworkSettingsManager
    {
        private readonly string settingsName;
        /// <summary>
        /// Cached result of SettingsManager.Get; SettingsUpdated replaces it and the save job sets
        /// it to null so the next read fetches it again.
        /// </summary>
        private SettingsVersion settingsVersion;
        /// <summary>
        /// Lazily loaded Settings object; null means it is not loaded yet or a reload is due.
        /// </summary>
        private Settings settings = null;
        /// <summary>
        /// XML snapshot of the cached settings, taken at load time or when a save is queued;
        /// ShouldSave and SaveIfNeeded compare new XML against it.
        /// </summary>
        private string settingsAsXml = null;
        private readonly object settingsLock = new object();
        /// <summary>
        /// Length of the last serialized XML, reused as the StringBuilder's starting capacity so
        /// similar-sized exports avoid regrowing the buffer.
        /// </summary>
        private int lastSize = 0;
        /// <summary>
        /// Base version of a pending save; non-null means a save is queued. Only the first
        /// SaveIfNeeded after a write sets it, so later calls before the job runs keep this base
        /// while saveSettingsAsXmlString takes the newest XML.
        /// </summary>
        private SettingsVersion oldVersion = null;
        private string saveSettingsAsXmlString = null;
        private Guid prevSettingsKey = Guid.Empty;
        private Settings prevSettings = null;
        /// <summary>
        /// Change counter compared by HasChanged.
        /// </summary>
        private int versionNumber = 123;

        /// <summary>
        /// The two network names go through SettingsVersion.MakeNameGlobal, while
        /// ResolveSettingsName and MessageServiceSettingsName return their plain names unchanged.
        /// </summary>
        public static string NetworkSettingsName
        {
            get { return SettingsVersion.MakeNameGlobal("Network"); }
        }

        public static string AvailableSettingsName
        {
            get { return SettingsVersion.MakeNameGlobal("NetworkAvailable"); }
        }

        public static string ResolveSettingsName
        {
            get { return "Resolve"; }
        }

        public static string MessageServiceSettingsName
        {
            get { return "RalviVio"; }
        }

        /// <summary>
        /// Only stores the name; nothing is fetched until Settings or SettingsVersion is first
        /// read.
        /// </summary>
        public NetworkSettingsManager(string name)
        {
            this.settingsName = name;
            this.settingsVersion = null;
        }

        public Settings Settings
        {
            // Double-checked locking: the unlocked read returns a loaded object without
            // contention, and the second read inside settingsLock stops two threads from both
            // loading. A null result is stored as null, so every later call tries to load again.
            get
            {
                Settings retval = settings;

                if (retval == null)
                {
                    lock (this.settingsLock)
                    {
                        retval = settings;
                        if (retval == null)
                        {
                            SettingsVersion settingsVersion = this.SettingsVersion;
                            if (settingsVersion == null)
                            {
                                retval = null;
                            }
                            else
                            {
                                retval = settingsVersion.GetSettings(null);
                            }
                            // The snapshot is taken before the object is published so the baseline
                            // used for change detection always matches the cached object.
                            settingsAsXml = GetSettingsAsXmlString(retval);
                            this.settings = retval;
                        }
                    }
                }

                return retval;
            }
        }

        public SettingsVersion SettingsVersion
        {
            get
            {
                // Always locks; Monitor is reentrant, so Settings and SaveIfNeeded can call this
                // while already holding settingsLock. A null from SettingsManager.Get is not
                // cached, so each call asks again until the name exists.
                lock (this.settingsLock)
                {
                    SettingsVersion retval = settingsVersion;
                    if (retval == null)
                    {
                        retval = SettingsManager.Get(settingsName);
                        if (retval != null)
                        {
                            this.settingsVersion = retval;
                        }
                    }

                    return retval;
                }
            }
        }

        /// <summary>
        /// Exports under a root element named settings with no indentation, so equal content yields
        /// identical strings that Object.Equals can compare directly.
        /// </summary>
        private string GetSettingsAsXmlString(Settings settings)
        {
            StringBuilder sb = new StringBuilder(this.lastSize);
            using (StringWriter sw = new StringWriter(sb))
            {
                XmlTextWriter xtw = new XmlTextWriter(sw);
                xtw.Formatting = Formatting.None;
                XmlExporter.ExportToXml(xtw, "settings", settings);
            }

            string retval = sb.ToString();
            this.lastSize = retval.Length;
            return retval;
        }

        /// <summary>
        /// Reports whether newSettings differs from the snapshot without queuing anything. The
        /// first locked check returns false unless newSettings is the object currently cached and
        /// that object is non-null. Serialization then runs outside the lock, and the second locked
        /// check confirms the cache was not swapped meanwhile; if SettingsUpdated dropped the cache
        /// and a different object was reloaded, the identity test fails and false is returned.
        /// </summary>
        public bool ShouldSave(Settings newSettings)
        {
            string newAsXml;
            lock(this.settingsLock)
            {
                Settings settings = this.Settings;
                if((newSettings != settings) || (settings == null))
                {
                    return false;
                }
            }

            // Serialized outside settingsLock so a slow export does not block other users of this
            // manager.
            newAsXml = GetSettingsAsXmlString(newSettings);
            lock(this.settingsLock)
            {
                Settings settings = this.Settings;
                if((newSettings == settings) || (settings == null))
                {
                    if(Object.Equals(newAsXml,settingsAsXml))
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Queues newSettings for a background write and returns true only when its XML differs
        /// from the snapshot. It must be the currently cached object (or the cache must hold null);
        /// any other object returns false. Serialization happens before taking the lock.
        /// </summary>
        public bool SaveIfNeeded(Settings newSettings)
        {
            string settingsAsXmlStringValue = GetSettingsAsXmlString(newSettings);

            lock (this.settingsLock)
            {
                SettingsVersion settingsVersion = this.SettingsVersion;
                // Without a SettingsVersion there is no base to update, so nothing is queued.
                if (settingsVersion == null)
                {
                    return false;
                }

                Settings settings = this.Settings;
                if ((newSettings == settings) || (settings == null))
                {
                    if (Object.Equals(settingsAsXmlStringValue, settingsAsXml))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
        
                // Only the first pending save records its base; repeated saves before the job runs
                // just replace the XML, so the job writes the newest content against the version
                // it was derived from.
                if (oldVersion == null)
                {
                    oldVersion = settingsVersion;
                }
                this.prevSettings = settings;
                this.prevSettingsKey = settingsVersion.Key;
                this.saveSettingsAsXmlString = settingsAsXmlStringValue;
                // newSettings becomes the cache and its XML the new baseline, so an immediate
                // repeat with unchanged content returns false.
                this.settings = newSettings;
                this.settingsAsXml = settingsAsXmlStringValue;
                this.versionNumber++;
            }

            // The queue and the shared job are guarded by checkSave's own monitor, separate from
            // settingsLock. Contains keeps one entry per manager; the job is created lazily and
            // clears the static field when it exits.
            lock (checkSave)
            {
                if (!checkSave.Contains(this)) checkSave.Add(this);
                if (saveSettingsJob == null)
                {
                    SaveSettingsJob sj = new SaveSettingsJob();
                    sj.Start();
                    saveSettingsJob = sj;
                }
            }
            return true;
        }

        public int VersionNumber
        {
            get
            {
                lock (this.settingsLock)
                {
                    return this.versionNumber;
                }
            }
        }

        /// <summary>
        /// Compares the caller's remembered counter with the current one and updates it in place,
        /// so each change is reported once per caller. Example: caller holds 5, counter is 7, so
        /// prevVersion becomes 7 and true is returned; a second call returns false.
        /// </summary>
        public bool HasChanged(ref int prevVersion)
        {
            lock (this.settingsLock)
            {
                if (prevVersion == this.versionNumber)
                {
                    return false;
                }
                else
                {
                    prevVersion = this.versionNumber;
                    return true;
                }
            }
        }

        /// <summary>
        /// Notifications for other names are ignored. When the incoming version's SettingsAsString
        /// equals the cached one's, only the reference is swapped, the cached Settings stays valid
        /// and the counter is not bumped; otherwise cache and snapshot are dropped so the next
        /// Settings read reloads from the new version.
        /// </summary>
        public void SettingsUpdated(SettingsVersion newSettings)
        {
            if(newSettings.IsName(settingsName))
            {
                lock(this.settingsLock)
                {
                    if((this.settingsVersion != null) && (newSettings != null))
                    {
                        if(Object.Equals(this.settingsVersion.SettingsAsString,
                            newSettings.SettingsAsString))
                        {
                            settingsVersion = newSettings;
                            return;
                        }
                    }

                    settingsVersion = newSettings;
                    settings = null;
                    settingsAsXml = null;
                    this.versionNumber++;
                }
            }
        }

        /// <summary>
        /// The single writer job shared by all managers; null while none runs.
        /// </summary>
        private static SaveSettingsJob saveSettingsJob = null;
        /// <summary>
        /// Managers with a pending save, each at most once; filled by SaveIfNeeded and refilled by
        /// the job after a failed write.
        /// </summary>
        private static ArrayList checkSave = new ArrayList();

        private class SaveSettingsJob : BackgroundJob
        {
            public SaveSettingsJob()
            {
            }

            /// <summary>
            /// Loops until QuitWaitHandle is signalled. Each pass copies the queue first and then
            /// waits up to five seconds, so managers queued during the wait are handled on the
            /// following pass. Each copied entry is removed from the queue before its write.
            /// </summary>
            protected override object Run()
            {
                try
                {
                    bool finished = false;
                    while (!finished)
                    {
                        ArrayList checkSaveCopy;

                        lock (NetworkSettingsManager.checkSave)
                        {
                            // Working on a clone keeps the checkSave lock free while writes run.
                            checkSaveCopy = (ArrayList)NetworkSettingsManager.checkSave.Clone();
                        }

                        // Check every five seconds
                        finished = this.QuitWaitHandle.WaitOne(5000, false);

                        bool hadError = false;
                        foreach (NetworkSettingsManager nsm in checkSaveCopy)
                        {
                            lock (NetworkSettingsManager.checkSave)
                            {
                                NetworkSettingsManager.checkSave.Remove(nsm);
                            }

                            // Read without the lock as a quick filter, then read again under
                            // nsm.settingsLock before acting.
                            if (nsm.oldVersion != null)
                            {
                                lock (nsm.settingsLock)
                                {
                                    // On the final pass after quit, the static slot is cleared so
                                    // a SaveIfNeeded arriving now starts a new job rather than
                                    // relying on this one.
                                    if (finished)
                                    {
                                        saveSettingsJob = null;
                                    }

                                    if (nsm.oldVersion != null)
                                    {
                                        try
                                        {
                                            // Once we actually have saved, we need to load the current ones again
                                            nsm.prevSettings = null;
                                            nsm.settingsVersion = null;	// force us to reload
                                            // Writes the newest pending XML against its base
                                            // version. Clearing settings, settingsAsXml and
                                            // settingsVersion afterwards makes the next read load
                                            // the stored result, and the counter bump informs
                                            // HasChanged pollers.
                                            SettingsVersion newVersion = SettingsManager.UpdateSettings(
                                                nsm.oldVersion,
                                                nsm.saveSettingsAsXmlString,
                                                false);
                                            nsm.settings = null;	// force us to reload
                                            nsm.settingsAsXml = null;
                                            nsm.settingsVersion = null;	// force us to reload
                                            nsm.oldVersion = null;

                                            nsm.saveSettingsAsXmlString = null;

                                            nsm.versionNumber++;
                                        }
                                        catch (Exception e)
                                        {
                                            // oldVersion and the pending XML stay set and the
                                            // manager is queued again, so a later pass retries the
                                            // same write.
                                            hadError = true;
                                            lock (NetworkSettingsManager.checkSave) NetworkSettingsManager.checkSave.Add(nsm);
                                            EPOApp.LogE("Unable to save settings {0}: {1}", nsm.oldVersion, e);
                                        }
                                    }
                                }
                            }
                        }

                        // We did something and it failed. We do not want to have too many failed retries. So we wait a little. Since
                        // this is done by a background job, it won't disrupt other functioning of EPO. I will not delay immediately, though,
                        // since we want to have the new information safe before the update (otherwise it might get lost if we
                        // e.g. crash here), and waiting has no point since they are different networks anyway.
                        if (!finished && hadError)
                        {
                            this.QuitWaitHandle.WaitOne(60000, false);
                        }
                    }
                }
                finally
                {
                    // Runs on every exit, including an exception, so the next SaveIfNeeded can
                    // start a new job.
                    NetworkSettingsManager.saveSettingsJob = null;
                }

                return null;
            }
        }
    }
}
