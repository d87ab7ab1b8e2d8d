/*
 * Keeps one ResolveHandler running per resolve name and rebuilds the whole name-to-route table
 * whenever resolve, network or available settings change or a settings manager route is
 * discovered. UpdateSettings merges three sources in priority order: entries from the resolve
 * settings, global resolves declared by devices in the network settings, and lastly the discovered
 * settings manager route. It then starts handlers for new names, installs new routes on existing
 * ones and disposes handlers whose names are gone. The settings manager route is also reduced to a
 * SHA1 hex key, and a change of that key makes the PostBoxManager check its clients.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using EPO.Framework;
using EPO.Framework.Messaging;
using EPO.Framework.Messaging.Settings;
using EPO.Framework.Settings;
using EPO.Framework.Log;
using RalviVio.PostBoxHandlers;

namespace RalviVio
{
  public class ResolveManager : IHandleSettingsChange, IDisposable
  {
    PostBoxManager postBoxManager;
    SettingsVersion resolveSettingsVersion = null;

    /// <summary>
    /// Keyed by lowercased resolve name, so lookups ignore case; each value is a started
    /// ResolveHandler. This table's instance is also the monitor that guards every field below and
    /// the whole rebuild.
    /// </summary>
    Hashtable installedResolveHandlersByLowerName = new Hashtable();     // all values in lower case
    MessageRoute settingsManagerRoute = null;                            // discovered by the SettingsManagerRequestHandler
    bool settingsManagerKnown = false;                                   // set by UpdateSettings when a settingsmanager resolve entry exists
    string settingsManagerKey = "(not yet determined)";

    public ResolveManager(PostBoxManager postBoxManager)
    {
      this.postBoxManager = postBoxManager;
      SettingsManager.AddSettingsChangeHandler(this);
      UpdateSettings(SettingsManager.Get(NetworkSettingsManager.ResolveSettingsName));
    }

    /// <summary>
    /// Lazily fetches and caches the resolve settings version; SettingsUpdate clears the cache when
    /// resolve settings change so a later read fetches again.
    /// </summary>
    public SettingsVersion ResolveSettingsVersion
    {
      get
      {
        SettingsVersion settingsVersion = resolveSettingsVersion;

        if (settingsVersion == null)
        {
          settingsVersion = SettingsManager.Get(NetworkSettingsManager.ResolveSettingsName);
          resolveSettingsVersion = settingsVersion;
        }

        return settingsVersion;
      }
    }

    /// <summary>
    /// Rebuilds the table from scratch under the lock, so repeated calls with unchanged input only
    /// reinstall the same routes on the same handlers.
    /// </summary>
    void UpdateSettings(SettingsVersion settingsVersion)
    {
      lock (installedResolveHandlersByLowerName)
      {
        settingsManagerKnown = false;

        // first the known resolve entries from the resolvesettings
        ResolveSettings customResolveSettings;
        // With no settings version, as after Dispose, both the resolve and network sources stay
        // empty and only a discovered settings manager can add an entry.
        if (settingsVersion == null)
          customResolveSettings = new ResolveSettings();
        else
        {
          customResolveSettings = (ResolveSettings)settingsVersion.GetSettings(typeof(ResolveSettings));
          if (customResolveSettings == null)
          {
            customResolveSettings = new ResolveSettings();

            // Missing resolve settings are replaced by an empty set that is also stored back; if
            // storing fails the error is logged and the empty set is still used.
            try
            {
              SettingsManager.UpdateSettings(settingsVersion, customResolveSettings, false);
            }
            catch (Exception e)
            {
              EPOApp.LogE("Unable to update settings {0}: {1}", settingsVersion, e);
            }
          }
        }
        customResolveSettings.Validate();

        // Parallel lists: position i of the name list holds the lowercased name of the entry at
        // position i, which the settings manager lookup and the handler loop rely on.
        ArrayList fullResolveEntryList = new ArrayList();
        ArrayList fullResolveNameList = new ArrayList();

        foreach (ResolveSettingsEntry customEntry in customResolveSettings.Entries)
        {
          string lower = customEntry.ResolveName.ToLower();
          fullResolveEntryList.Add(customEntry);
          fullResolveNameList.Add(lower);

        }

        // now the networksettings turned into allowed resolve entries...
        NetworkSettings networkSettings = settingsVersion == null ? null : SettingsManager.Get(NetworkSettingsManager.NetworkSettingsName).GetSettings(null) as NetworkSettings;
        if (networkSettings != null)
        {
          // Groups routes by lowercased name across all devices, so a name offered by several
          // devices collects one route per device; lowerToString keeps the spelling seen last.
          Hashtable lowerToGlobalResolveArrayList = new Hashtable();              // adapated from the network settings... using lists so we can have multiple options per entry
          Hashtable lowerToString = new Hashtable();

          foreach (DeviceEntry deviceEntry in networkSettings.Devices)
          {
            foreach (GlobalResolveEntry grEntry in deviceEntry.GlobalResolves)
            {
              string lower = grEntry.Name.ToLower();

              // entries already known from the resolvesettings take precedence
              if (fullResolveNameList.Contains(lower))
                continue;

              lowerToString[lower] = grEntry.Name;

              ArrayList routeArrayList = (ArrayList)lowerToGlobalResolveArrayList[lower];
              if (routeArrayList == null)
              {
                routeArrayList = new ArrayList();
                lowerToGlobalResolveArrayList.Add(lower, routeArrayList);
              }

              MessageRoute route = new MessageRoute();
              route.PostBox = grEntry.DestinationPostBox;
              // A resolve on the local device routes straight to its postbox; one on another
              // device first needs a ResolveTransit through that device.
              if (deviceEntry.Name != EPOApp.DeviceName)
                route.Add(new ResolveTransit(deviceEntry.Name));
              routeArrayList.Add(route);
            }
          }

          foreach (DictionaryEntry entry in lowerToGlobalResolveArrayList)
          {
            string lower = (string)entry.Key;
            ArrayList routeArrayList = (ArrayList)entry.Value;
            MessageRoute[] routeArray = (MessageRoute[])routeArrayList.ToArray(typeof(MessageRoute));

            ResolveSettingsEntry resolveEntry;
            // Example: if devices A and B both declare "Logger", the list holds two routes and the
            // entry gets a single SplitTransit wrapping both; with one device the route is used
            // directly.
            if (routeArray.Length > 1)
            {
              // split messaging case
              resolveEntry = new ResolveSettingsEntry((string)lowerToString[lower]);
              resolveEntry.Route = new MessageRoute();
              resolveEntry.Route.Add(new SplitTransit(routeArray));
            }
            else
            {
              // general case
              resolveEntry = new ResolveSettingsEntry((string)lowerToString[lower]);
              resolveEntry.Route = routeArray[0];
            }
            fullResolveEntryList.Add(resolveEntry);
            fullResolveNameList.Add(lower);
          }
        }

        // and finally the dynamically discovered settingsmanager...
        int index = fullResolveNameList.IndexOf("settingsmanager");
        // A settingsmanager entry from either settings source wins; the discovered route is only
        // added when neither source defines one.
        settingsManagerKnown = index >= 0;
        String newSettingsManagerKey;
        if (settingsManagerKnown)
        {
          ResolveSettingsEntry resolveEntry = (ResolveSettingsEntry)fullResolveEntryList[index];
          newSettingsManagerKey = resolveEntry.Route.RouteAsString;
        }
        else if (settingsManagerRoute == null)
          newSettingsManagerKey = "unknown at this time...";
        else
        {
          ResolveSettingsEntry resolveEntry = new ResolveSettingsEntry("SettingsManager");
          resolveEntry.Route = settingsManagerRoute.Clone();
          fullResolveEntryList.Add(resolveEntry);
          fullResolveNameList.Add(resolveEntry.ResolveName.ToLower());
          newSettingsManagerKey = resolveEntry.Route.RouteAsString;
        }


        // calculate the new settingsManagerKey... by taking a SHA1 hash of the route...
        {
          // Rewinding to position 0 is needed because ComputeHash reads from the stream's current
          // position; the 20-byte digest becomes a 40-character uppercase hex string.
          using (MemoryStream stream = new MemoryStream())
          {
            byte[] utf8 = Encoding.UTF8.GetBytes(newSettingsManagerKey);
            stream.Write(utf8, 0, utf8.Length);
            stream.Position = 0;
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] hash = sha1.ComputeHash(stream);
            StringBuilder tmp = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
              tmp.Append(hash[i].ToString("X2"));

            newSettingsManagerKey = tmp.ToString();
          }
        }
        // Only a real key change signals the post box manager, so rebuilds that leave the settings
        // manager route unchanged notify nobody.
        if(!Object.Equals(newSettingsManagerKey, settingsManagerKey))
        {
          settingsManagerKey = newSettingsManagerKey;
          

          PostBoxManager postBoxManagerLocal = postBoxManager;
          if (postBoxManagerLocal != null)
            postBoxManagerLocal.SignalCheckIfClientsNeedNotifying();
        }


        // now update the resolve handlers...
        {
          // Starts as every installed name; each name present in this rebuild is struck off, and
          // whatever remains is disposed below.
          ArrayList lowerToRemove = new ArrayList(installedResolveHandlersByLowerName.Keys);


          for (int i = 0; i < fullResolveEntryList.Count; i++)
          {
            ResolveSettingsEntry resolveEntry = (ResolveSettingsEntry)fullResolveEntryList[i];
            string lower = (string)fullResolveNameList[i];

            ResolveHandler handler = (ResolveHandler)installedResolveHandlersByLowerName[lower];
            if (handler == null)
            {
              // Only new names get a postbox and handler, built from the entry's original
              // spelling; existing handlers keep running and just receive the new route.
              PostBox postbox = postBoxManager.Get(PostBoxName.ResolvePostBox(resolveEntry.ResolveName));
              handler = new ResolveHandler(postBoxManager, postbox, resolveEntry.Route);
              handler.Start();
              installedResolveHandlersByLowerName.Add(lower, handler);
            }
            else
            {
              handler.InstallNewRoute(resolveEntry.Route);
              lowerToRemove.Remove(lower);
            }
          }

          // remove all handlers which were not active this time
          foreach (string lowerName in lowerToRemove)
          {
            // this takes care of stopping the handlers
            ResolveHandler handler = (ResolveHandler)installedResolveHandlersByLowerName[lowerName];
            installedResolveHandlersByLowerName.Remove(lowerName);
            if (handler != null)
              handler.Dispose();
          }
        }
      }
    }

    /// <summary>
    /// A null or empty route clears the stored one. Returns early when nothing changed, so repeated
    /// identical discoveries cause no rebuild; otherwise rebuilds while still holding the lock,
    /// which UpdateSettings re-enters.
    /// </summary>
    public void SetAutoDiscoveredSettingsManagers(MessageRoute settingsManagerRoute)
    {
      lock (installedResolveHandlersByLowerName)
      {
        if (settingsManagerRoute == null || settingsManagerRoute.Count == 0)
        {
          if (this.settingsManagerRoute == null)
            return;
          this.settingsManagerRoute = null;
        }
        else
        {
          if (Object.Equals(settingsManagerRoute, this.settingsManagerRoute))
            return;
          this.settingsManagerRoute = settingsManagerRoute.Clone();
        }

        UpdateSettings(this.ResolveSettingsVersion);
      }
    }

    public void ForceRefresh()
    {
      UpdateSettings(this.ResolveSettingsVersion);
    }

    public bool SettingsManagerKnown
    {
      get
      {
        lock (installedResolveHandlersByLowerName) return settingsManagerKnown;
      }
    }

    public string SettingsManagerKey
    {
      get
      {
        lock (installedResolveHandlersByLowerName) return settingsManagerKey;
      }
    }

    #region IHandleSettingsChange Members

    /// <summary>
    /// A resolve settings change clears the cached version and rebuilds from the new one; network
    /// or available settings changes rebuild from the cached resolve version so device-derived
    /// entries follow. Other names are ignored.
    /// </summary>
    public void SettingsUpdate(SettingsVersion newSettings)
    {
      if (newSettings.IsName(NetworkSettingsManager.ResolveSettingsName))
      {
        resolveSettingsVersion = null;
        UpdateSettings(newSettings);
      }
      else if (newSettings.IsName(NetworkSettingsManager.NetworkSettingsName))
      {
        UpdateSettings(this.ResolveSettingsVersion);   // re-create the network entries from the network settings
      }
      else if (newSettings.IsName(NetworkSettingsManager.AvailableSettingsName))
      {
        UpdateSettings(this.ResolveSettingsVersion);
      }

    }


    #endregion

    #region IDisposable Members

    /// <summary>
    /// Unregisters first so no settings change rebuilds afterwards, then clears the discovered
    /// route and rebuilds from null, which leaves no entries and disposes every handler.
    /// </summary>
    public void Dispose()
    {
      SettingsManager.RemoveSettingsChangeHandler(this);
      settingsManagerRoute = null;
      UpdateSettings(null);
    }

    #endregion
  }

}
