/*
 * Keeps one background loop that matches outgoing resolve connectors to the routes the network
 * manager reports, and hands each resolve queue postbox to the connector for its first hop.
 * Callers such as ConnectedToOtherDevice, TriggerUpdate and the local IP change event wake the
 * loop through a shared ManualResetEvent. The loop also wakes on its own every ten seconds. Each
 * pass closes connectors whose routes are gone, replaces dead ones and rebuilds every connector's
 * postbox list. It then publishes the connectors as the sorted snapshot that the availability and
 * debug methods iterate.
 */
namespace RalviVio.ConnectionHandlers {
  using System;
  using System.Threading;
  using System.Collections;
  using EPO.Framework;
  using EPO.Framework.Console;
  using EPO.Framework.Messaging;
  using EPO.Framework.Messaging.Settings;
  using EPO.Framework.Net;
  using EPO.Framework.Threading;


  /// <summary>
  /// Per-route data that the update loop reads from NetworkManager.GetAllResolveConnectorInfos;
  /// only RouteEntry.RouteId and LowerDestinationDevice are used here.
  /// </summary>
  public class ResolveConnectorInfo {
    public byte[] EncryptionKey;
    public string ConnectionString;
    public bool Available;

    public string LowerSourceDevice;
    public string LowerDestinationDevice;

    public string DestinationDevice;
    public DestinationRouteEntry RouteEntry;
  }

  public class ResolveConnectorManager : IDebugInfoWriter {
    /* FIELDS */
    private PostBoxManager postBoxManager;
    private NetworkManager networkManager;
    
    private UpdateJob updateJob;
    
    public PostBoxManager PostBoxManager {
      get {
        return        postBoxManager;
      }
    }

    public NetworkManager NetworkManager {
      get {
        return        networkManager;
      }
    }

    /// <summary>
    /// Non-null only while UpdateJob.Run is inside its loop; Run sets it before subscribing and
    /// clears it before closing the event.
    /// </summary>
    private System.Threading.ManualResetEvent signalWaitHandle = null;
    /// <summary>
    /// Lowercased names of devices whose connector should be signalled on the next pass; guarded by
    /// locking the list itself in both writers and the loop.
    /// </summary>
    private IList signalConnectionsToLowerDevices = new ArrayList();
    /// <summary>
    /// Starts true so the first pass signals every connector; Run reads and clears it each pass.
    /// </summary>
    private bool signalAll = true;

    private readonly object debugInfoWritersLock = new object ();
    /// <summary>
    /// Replaced whole by the DebugInfoWriters setter and never modified in place, so a reference
    /// taken under the lock can be iterated without holding it.
    /// </summary>
    private IList debugInfoWriters = new ArrayList ();

    /*CONSTRUCTORS */
    public ResolveConnectorManager (PostBoxManager postBoxManager) {
      // The job starts at the end of the constructor, so both manager fields are assigned first
      // because Run reads them straight away.
      this.postBoxManager                            = postBoxManager;

      networkManager                                 = postBoxManager.NetworkManager;

      updateJob                                      = new UpdateJob (this);
      updateJob.Start ();
    }

    /// <summary>
    /// Only requests the stop; the loop exits at its next wait, where QuitWaitHandle is index 0,
    /// and its finally blocks ask every connector to quit.
    /// </summary>
    public void ShuttingDown () {
      updateJob.AskToQuit ();
    }

    public void ConnectedToOtherDevice (
      string deviceName) {
      // Lowercasing with the invariant culture makes the name match info.LowerDestinationDevice in
      // the loop, and makes repeated calls for "DevA" and "deva" count once.
      deviceName                                     = deviceName.ToLower (
        System.Globalization.CultureInfo.InvariantCulture);

      lock (signalConnectionsToLowerDevices) {
        if (signalConnectionsToLowerDevices.Contains (deviceName))
          return;

        signalConnectionsToLowerDevices.Add          (deviceName);
      }

      // Passes false so only this device's connector is signalled, not all of them.
      TriggerUpdate (false);
    }

    public void TriggerUpdate (bool signalAll) {
      // Copying the field means the null check and Set act on the same handle even if Run clears
      // the field in between; the empty catch absorbs errors such as Set on an event that Run has
      // just closed.
      EventWaitHandle e                              = signalWaitHandle;

      if (e != null)
        try {
            // The flag is raised before Set so the woken pass sees it when it reads
            // manager.signalAll.
            if (signalAll)
              this.signalAll                         = true;

            e.Set ();
        }
        catch {}
    }

    internal void SignalAvailabilityMightBeChanged() {
      // Local copy so the null check and the call use the same reference.
      PostBoxManager pbm   = this.postBoxManager;

      if (pbm != null)
        {
          pbm.SignalCheckIfClientsNeedNotifying();
        }
    }

    public void InformOfAvailabilityChanges() {
      ICollection                                    writers;

      // Takes the current snapshot under the lock and then iterates it unlocked; before the first
      // pass finishes the list is empty and nothing is called.
      lock (debugInfoWritersLock)
        writers                                      = debugInfoWriters;

      foreach (object w in writers) {
        ResolveConnector rc                          = w as ResolveConnector;

        if (rc != null)
          rc.InformOfAvailabilityChanges();
      }
    }

    public void BuildAvailabilityReport (NetworkAvailabilityBuilder builder) {
      ICollection                                    writers;

      // Same snapshot pattern as InformOfAvailabilityChanges; entries that are not
      // ResolveConnector are skipped.
      lock (debugInfoWritersLock)
        writers                                      = debugInfoWriters;

      foreach (object w in writers) {
        ResolveConnector rc                          = w as ResolveConnector;

        if (rc != null)
          rc.BuildAvailability(builder);
      }
    }

    private ICollection DebugInfoWriters {
      get {
        lock (debugInfoWritersLock)
          return      debugInfoWriters;
      }
      set {
        // Copies the incoming collection and sorts it with the default comparer, so the elements
        // must be mutually comparable or Sort throws before the field is touched.
        ArrayList     newDebugWriters                = new ArrayList (value);
        newDebugWriters.Sort ();

        lock (debugInfoWritersLock)
          debugInfoWriters                           = newDebugWriters;
      }
    }

    public void OutputDebugInfo (int level) {
      // The getter returns the published snapshot, so this prints the connectors as of the last
      // completed pass.
      ICollection                                    writers       = DebugInfoWriters;

      Output.WriteLine ("Outgoing connections:");

      if (writers.Count == 2)
        using (new UsingForeColor (ConsoleColor.DarkGray))
          Output.WriteLine ("   (no connections)");

      foreach (IDebugInfoWriter w in writers)
        w.OutputDebugInfo                            (level);
    }

    /// <summary>
    /// Background job whose Run method owns the resolveConnectors table keyed by route id. Only Run
    /// touches that table, while other threads reach the job through the manager's wait handle,
    /// flags and lowered-device list.
    /// </summary>
    private class UpdateJob : BackgroundJob {
      private ResolveConnectorManager manager;
      private Hashtable queues = new Hashtable ();

      /// <summary>
      /// Attached to a queue postbox whose device has no planned route.
      /// </summary>
      class NoRouteDebugInfo : IDebugInfoWriter {
        public void OutputDebugInfo (int level) {
          using (new UsingForeColor (ConsoleColor.Red))
            Output.WriteLine                         ("       [No route available]");
        }
      }

      /// <summary>
      /// Attached to a queue postbox to show which route it was assigned to on the last pass.
      /// </summary>
      class RouteDebugInfo : IDebugInfoWriter {
        private ResolveConnectorManager manager;
        private string directDestDevice;
        private Guid routeId;

        public RouteDebugInfo (
          ResolveConnectorManager manager,
          string directDestDevice,
          Guid routeId) {
          this.manager                               = manager;
          this.directDestDevice                      = directDestDevice;
          this.routeId                               = routeId;
      }

        public void OutputDebugInfo (int level) {
          // The two special route ids get fixed labels; any other prints the first-hop device and
          // the route id.
          if (ResolveConnector.EverybodyRouteId.Equals (routeId))
            Output.WriteLine                         ("       <Everybody>");
          else if (ResolveConnector.SelfRouteId.Equals (routeId))
            Output.WriteLine                         ("       <Self>");
          else
            Output.WriteLine                         ("       {0} : {1}", directDestDevice, routeId);
        }
      }

      public UpdateJob (ResolveConnectorManager manager) {
        this.manager                                 = manager;
      }

      private void CheckToStartQueuing (PostBox pb, string deviceName) {
        if (!PostBoxName.IsParentOf (pb.Name, "Protocol/Resolve/Queues"))
          return;

        string                                       pbLowerName   = pb.LowerName;

        deviceName                                   = pb.Name;

        int                                          pos           = deviceName.LastIndexOf ('/');

        if (pos < 0)
          return;

        deviceName                                   = deviceName.Substring (pos + 1);

        lock (queues) {
          if (queues.Contains (deviceName))
            return;

          string                                     lowerDeviceName = deviceName.ToLower (
            System.Globalization.CultureInfo.InvariantCulture);

          if (queues.Contains (lowerDeviceName))
            queues.Add (deviceName, queues[lowerDeviceName]);
        }
      }

      private void LocalIPAddress_OnChanged (object sender, EventArgs e) {
        try {
          manager.TriggerUpdate                      (true);
        }
        catch {}
      }

      protected override object Run () {
        try {
          // Created unsignalled; TriggerUpdate sets it and each pass resets it at the top.
          ManualResetEvent                           e = new System.Threading.ManualResetEvent (false);

          manager.signalWaitHandle                   = e;
          try {
            LocalIPAddress.OnChanged                 += new EventHandler (LocalIPAddress_OnChanged);
            try {
                Hashtable                            resolveConnectors                = new Hashtable ();
                Hashtable                            destDevices                      = new Hashtable ();


                destDevices.Add                      ("*", null);
                // The broadcast queue "*" and this device's own queue are requested up front, and
                // their two connectors are created before any route is known and are never closed
                // by the loop.
                manager.postBoxManager.Get           ("Protocol/Resolve/Queues/*");
                ResolveConnector                     rcEverybody                      = new ResolveConnector (
                  manager,
                  ResolveConnector.EverybodyRouteId);
                rcEverybody.Start ();
                resolveConnectors[ResolveConnector.EverybodyRouteId]
                                                     = rcEverybody;

                destDevices.Add                      (EPOApp.DeviceName, null);
                manager.postBoxManager.Get           ("Protocol/Resolve/Queues/" + EPOApp.DeviceName);
                ResolveConnector                     rcSelf      = new ResolveConnector (manager, ResolveConnector.SelfRouteId);
                rcSelf.Start ();
                resolveConnectors[ResolveConnector.SelfRouteId]
                                                     = rcSelf;

                try {
                  WaitHandle[]                         waitHandles   = new WaitHandle[] {
                    base.QuitWaitHandle,
                    e
                  };

                  bool                                 availableChanged
                                                     = true;

                  while (true) {
                    // Reset happens before reading state, so a trigger arriving mid-pass leaves
                    // the event set and causes another pass at once instead of being lost.
                    e.Reset ();
      
                    ResolveConnectorInfo[]               infos       = manager.networkManager.GetAllResolveConnectorInfos ();
                    // Starts with every known route id; ids still reported by the network manager
                    // are removed below, and what remains is closed.
                    ArrayList                            routeIdsToClose = new ArrayList (resolveConnectors.Keys);

                    foreach (ResolveConnectorInfo info in infos) {
                      routeIdsToClose.Remove             (info.RouteEntry.RouteId);

                      ResolveConnector                   connector      = (ResolveConnector)resolveConnectors[info.RouteEntry.RouteId];

                      // A pending name is consumed only when a route to that device appears; names
                      // with no matching info stay queued for later passes.
                      lock (manager.signalConnectionsToLowerDevices) {
                        if (manager.signalConnectionsToLowerDevices.Contains (info.LowerDestinationDevice)) {
                          manager.signalConnectionsToLowerDevices.Remove (info.LowerDestinationDevice);

                          connector?.Signal      ();
                        }
                      }

                      // A dead connector is asked to quit and replaced by a new one under the same
                      // route id, and availability is flagged as changed.
                      if (connector != null)
                        if (!connector.IsAlive) {
                          connector.AskToQuit            ();
                          connector                      = null;
                          availableChanged               = true;
                        }

                      if (connector == null) {
                        connector                        = new ResolveConnector (
                          manager,
                          info.RouteEntry.RouteId);
                        connector.Start                  ();
                        resolveConnectors[info.RouteEntry.RouteId]
                                                         = connector;
                        availableChanged                 = true;
                      }

                      // Every connector left in the table gets a Start call this pass: the
                      // route-based ones here, and Everybody and Self below, so the matching
                      // Finished calls later are balanced.
                      connector.StartBuildingPostBoxesList ();
                    }

                    rcEverybody.StartBuildingPostBoxesList ();
                    rcSelf.StartBuildingPostBoxesList    ();

                    foreach (object routeId in routeIdsToClose) {
                      // Everybody and Self have no network route, so they would always be left in
                      // the list and must be skipped.
                      if (Object.Equals (routeId, ResolveConnector.EverybodyRouteId))
                        continue;

                      if (Object.Equals (routeId, ResolveConnector.SelfRouteId))
                        continue;

                      ResolveConnector                   connectorToClose
                                                         = (ResolveConnector)resolveConnectors[routeId];

                      if (connectorToClose != null) {
                        connectorToClose.AskToQuit       ();
                        resolveConnectors.Remove         (routeId);
                        availableChanged                 = true;
                      }
                    }

                    // Only postboxes under "Protocol/Resolve/Queues" are routed; the last name
                    // segment is the destination device.
                    foreach (PostBox pb in manager.postBoxManager.GetAllPostBoxes ()) {
                      if (!PostBoxName.IsParentOf (pb.Name, "Protocol/Resolve/Queues"))
                        continue;

                      string                             deviceName = pb.Name;
                      int                                pos        = deviceName.LastIndexOf ('/');

                      if (pos < 0)
                        continue; // no parent? should not happens since we know it is a child

                      deviceName                         = deviceName.Substring (pos + 1);

                      Guid                               routeId;
                      string                             directDevice = null;

                      ResolveConnector                   connector;

                      // "*" maps to the Everybody connector.
                      if (deviceName == "*") {
                        routeId                          = ResolveConnector.EverybodyRouteId;
                      }
                      else {
                        PlannedRoute                     destination
                                                         = manager.networkManager.GetPlannedRouteTo (deviceName);

                        // No planned route: the postbox gets the no-route label and is given to no
                        // connector this pass.
                        if (destination == null) {
                          pb.ClearDebugInfoWriters       ();
                          pb.AddDebugInfoWriter          (new NoRouteDebugInfo ());
                          continue;
                        }

                        // An empty route means the destination is this device. Otherwise the first
                        // hop decides; for example "Protocol/Resolve/Queues/devC" with route
                        // [devB, devC] goes to devB's route id and shows "devB : <id>".
                        if (destination.Route.Length == 0) {
                          routeId                        = ResolveConnector.SelfRouteId;
                        }
                        else {
                          directDevice                   = destination.Route[0].Device;
                          routeId                        = destination.Route[0].RouteEntry.RouteId;
                        }
                      }

                      pb.ClearDebugInfoWriters           ();
                      pb.AddDebugInfoWriter              (new RouteDebugInfo (
                        manager,
                        directDevice,
                        routeId));

                      // The planned first hop may not be among the reported infos, in which case
                      // the postbox is left unassigned.
                      connector                          = (ResolveConnector)resolveConnectors[routeId];

                      if (connector != null)
                        connector.AddPostBoxToList           (pb);
                    }

                    // Read and cleared together so a later TriggerUpdate(true) applies to the next
                    // pass.
                    bool                                 signalAll
                                                         = manager.signalAll;
                    manager.signalAll                    = false;

                    // Publishes a sorted copy before the lists are finished, so readers may see
                    // connectors whose lists are still being completed.
                    manager.DebugInfoWriters             = resolveConnectors.Values;

                    foreach (DictionaryEntry entry in resolveConnectors) {
                      ResolveConnector                   connector = (ResolveConnector)entry.Value;

                      connector.FinishedBuildingPostBoxesList ();

                      if (signalAll)
                        connector.Signal                     ();
                    }

                    if (availableChanged) {
                      availableChanged                   = false;

                      // Raised at most once per pass, and only when connectors were added,
                      // replaced or removed.
                      manager.SignalAvailabilityMightBeChanged ();
                    }

                    // Index 0 is the quit handle; a trigger (index 1) or the ten-second timeout
                    // both lead to another pass.
                    if (WaitHandle.WaitAny (waitHandles, 10000, false) == 0)
                      break;
                  }
                }
                finally {
                  // Runs however the loop ends, including Everybody and Self.
                  foreach (DictionaryEntry entry in resolveConnectors) {
                    ResolveConnector                   connectorToClose
                                                       = (ResolveConnector)entry.Value;

                    connectorToClose.AskToQuit           ();
                  }
                }
            }
            finally {
              LocalIPAddress.OnChanged               -= new EventHandler (LocalIPAddress_OnChanged);
            }
          }
          finally {
            // Cleared before Close so TriggerUpdate stops seeing this handle; a caller that
            // already copied it is covered by its empty catch.
            manager.signalWaitHandle                 = null;
            e.Close                                  ();
          }
        }
        catch (Exception ex) {
          // Any failure ends the job after logging; connectors and the event handler have already
          // been released by the finally blocks.
          EPOApp.LogE                                ("Error occurred in resolveconnectormanager: {0}", ex);
        }

        return null;
      }
    }
  }
}
