/*
 * Monitors UPS units through a power-monitoring server: each pass opens a new line-based TCP
 * connection, lists the units or uses the one configured name, and reads each unit's variables.
 * Link resets the instance, tests the server with one pass and then starts a polling job that
 * repeats the pass and reports success or failure so the job can back off. Each pass gathers its
 * results off to one side, and commit applies them to the UPS set under a lock only if the link
 * generation is still the one the pass started under. Controller callbacks (onAdd, onUpdate,
 * onStatus) are always raised outside the UPS lock. Dispose increments the generation, so work
 * from an earlier link can no longer change the state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{

  //  NUT device for monitoring Uninterruptible Power Supplies (UPS) over TCP/IP, using the
  //  Network UPS Tools (NUT) protocol, see https://networkupstools.org/index.html.

  public class SOLNOTECNut : SOLNOTECBaseActions
  {
    /// <summary>
    /// Used unless Link is given a port greater than zero.
    /// </summary>
    public const int defaultPort = 3493;

    #region Events of the class

    /// <summary>
    /// Raised after a successful commit, once for each UPS whose variables were read in that pass,
    /// and after the onAdd and onUpdate notifications.
    /// </summary>
    public Action<NutUps> onStatus;

    #endregion
    #region Registration, access and utility functions

    public SOLNOTECNut() { }

    #endregion
    #region Overridden functions

    public override string ToString()
    {
      return "NutUps " + Address;
    }

    #endregion
    #region Private state

    /// <summary>
    /// Link increments nothing here: Dispose increments _linkGeneration and clears _linkActive, and
    /// Link sets _linkActive again. query snapshots the generation, and commit discards its data if
    /// either value has changed. _connected is true once this pass's TCP connect has succeeded;
    /// Link uses it to choose between onError and onInvalidIP. _queryLock makes passes from the
    /// poller, Refresh and Link run one at a time.
    /// </summary>
    private SOLNOTECPolling _poller;
    private int _linkGeneration;
    private bool _linkActive;
    private bool _connected;
    private readonly object _queryLock = new object();
    private string _upsName = string.Empty;
    private string _lastError = string.Empty;

    #endregion
    #region Public attributes

    private int _nutPort = defaultPort;
    public int NutPort { get { return _nutPort; } set { _nutPort = value; } }

    private int _timeoutSeconds = 10;
    /// <summary>
    /// Applied both to the TCP connect and to each command sent to the server.
    /// </summary>
    public int timeoutSeconds { get { return _timeoutSeconds; } set { _timeoutSeconds = value; } }

    private int _lowRuntimeMinutes = 5;
    /// <summary>
    /// Passed unchanged to each NutUps.Refresh call during commit.
    /// </summary>
    public int lowRuntimeMinutes { get { return _lowRuntimeMinutes; } set { _lowRuntimeMinutes = value; } }

    //  The monitored UPSes, keyed by UPS name (case-insensitively unique).

    private readonly object _upsLock = new object();
    private Dictionary<string, NutUps> _ups = new Dictionary<string, NutUps>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns a copy taken under the lock, so callers such as setConsole can iterate it while a
    /// pass adds units.
    /// </summary>
    public Dictionary<string, NutUps> Ups { get { lock (_upsLock) { return new Dictionary<string, NutUps>(_ups, StringComparer.OrdinalIgnoreCase); } } }

    #endregion
    #region Commands

    public void setConsole(Action<string> console)
    {
      onConsole = console;

      if (console != null) { console("(solnotec) console registered"); }

      //  Push the console callback down into the polling component and any already instantiated UPSes.

      if (_poller != null) { _poller.onConsole = console; }

      // Units created later get the console in commit, through onConsole.
      foreach (NutUps ups in Ups.Values) { ups.AttachConsole(console); }
    }

    public bool Link(string host, int port = 0, string upsName = "")
    {
      onConsole?.Invoke("(link) -> (host) " + host + ", (port) " + port + ", (upsName) " + upsName);

      try
      {
        // Disposing first increments the generation and stops the old poller, so a pass still
        // running for the previous link fails its commit check. The previous address is read
        // afterwards, because Dispose leaves Address as it is.
        Dispose();

        string previousAddress = Address;
        Address = host?.Trim() ?? string.Empty;

        _upsName = upsName?.Trim() ?? string.Empty;

        // A port of zero or less keeps the current NutPort, which is 3493 unless it was set
        // before.
        if (port > 0) { NutPort = port; }

        // Returns before _linkActive is set and before any poller is created, so an empty host
        // leaves the instance disposed.
        if (Address == string.Empty) { onInvalidIP?.Invoke(); return false; }

        //  Reset the UPS set on a genuinely new server - a UPS is only meaningful to the server
        //  that reported it.  Re-establishing the same server keeps the UPSes already enumerated.

        lock (_upsLock)
        {
          // The comparison ignores case, so linking again to "UPS-Host" after "ups-host" keeps the
          // units already enumerated.
          if (!string.Equals(Address, previousAddress, StringComparison.OrdinalIgnoreCase))
          {
            _ups = new Dictionary<string, NutUps>(StringComparer.OrdinalIgnoreCase);
          }

          _linkActive = true;
        }

        //  Test the connection.

        onBegin?.Invoke();

        bool success = false;
        // The finally makes sure onEnd always follows onBegin, even if the test pass throws.
        try { success = query(); } finally { onEnd?.Invoke(); }

        //  If we could not connect, it is an error.

        if (!success)
        {
          // _connected tells the two failures apart: an open connection that yielded no usable UPS
          // raises onError with this pass's reason, and a failed connect raises onInvalidIP.
          if (_connected) { onError?.Invoke("NutUps [" + Address + "] not responding. " + _lastError); }
          else { onInvalidIP?.Invoke(); }
        }

        //  Create the polling job, and if the first pass failed, tell it so.

        SOLNOTECPolling poller = new SOLNOTECPolling()
        {
          onConsole = onConsole,
          onException = onException,
          backoffMaximum = 60,
        };

        // The lambda captures this poller object rather than reading _poller, so a timer that
        // fires for a poller after it has been replaced reports to that poller and not to the
        // current one.
        poller.onTimedout = () => pollingUpdate(poller);

        _poller = poller;

        poller.Start(pollingSeconds);

        // The poller is told about the failure of the test pass, so its backoff (capped by
        // backoffMaximum of 60) starts from that first failure.
        if (!success) { poller.Failed(); }

        //  All done.

        return success;
      }
      catch (Exception ex) { onException?.Invoke("Link", ex); }

      return false;
    }

    //  The poll - re-reads the UPS names and values on the server connection.

    public void pollingUpdate()
    {
      onConsole?.Invoke("(pollingUpdate) -> ()");

      // If Link has not created a poller, _poller is null; the pass still runs and only the
      // success or failure report is skipped.
      pollingUpdate(_poller);
    }

    //  A poll pass, reporting its outcome to the given polling job.

    private void pollingUpdate(SOLNOTECPolling poller)
    {
      onConsole?.Invoke("(pollingUpdate) -> ()");

      //  If the query succeeded.

      if (query())
      {
        //  And we have a polling job, tell it that it succeeded.

        if (poller != null) { poller.Succeeded(); }
      }

      //  Else the query failed.

      else

      {
        //  And we have a polling job, tell it that it failed.

        if (poller != null) { poller.Failed(); }
      }
    }

    //  Force an immediate re-read of the UPS names and values.

    public void Refresh()
    {
      onConsole?.Invoke("(Refresh) -> ()");

      // Runs the pass on the caller's thread and waits on _queryLock if a poll is already in
      // progress.
      pollingUpdate();
    }

    //  Called to release all resources associated with the instance.

    public override void Dispose()
    {
      onConsole?.Invoke("(Dispose) -> ()");

      try
      {
        //  Invalidate any in-flight work - a stale completion must not overwrite a new link's state.

        lock (_upsLock) { _linkGeneration++; _linkActive = false; }

        //  If we are linked, leave the link state.

        if (isLinked) { offline(); }

        //  If the polling component exists, dispose of it.

        _poller?.Dispose();
        _poller = null;

        //  No longer linked.

        isLinked = false;
      }
      catch (Exception ex) { onException?.Invoke("(Dispose) -> ()", ex); }
    }

    #endregion
    #region Query

    private bool query()
    {
      onConsole?.Invoke("(query) -> ()");

      try
      {
        lock (_queryLock)
        {
          //  Snapshot the link generation - a stale completion must not overwrite a new link's state.

          int generation;
          // Once Dispose has run, a pass returns false without connecting and without touching any
          // state.
          lock (_upsLock) { if (!_linkActive) { return false; } generation = _linkGeneration; }

          //  Per-pass state, reset so a stale outcome from a previous pass cannot leak into this one -
          //  the last error is reported as the failure reason, so it must describe THIS pass.

          _connected = false;
          _lastError = string.Empty;

          //  The fetched data, gathered off to one side until the pass has completed - a failed pass
          //  leaves the last good state untouched.

          //  A null entry against a UPS name indicates its variables could not be read.

          var upsVariables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

          //  The description of each UPS, keyed by UPS name.

          var upsDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

          //  Open the connection.

          var client = new TcpLineClient() { ConsoleSink = onConsole, ExceptionSink = onException };

          try
          {
            if (!client.Connect(Address, NutPort, timeoutSeconds))
            {
              _lastError = "The UPS DEVICE is not responding";

              // A connect failure takes every known UPS offline right away, while a LIST VAR error
              // that comes with error text affects only that UPS.
              offline();

              return false;
            }

            _connected = true;

            //  The UPSes to be refreshed - so long as the operator has not specified a single one.

            var upsNames = new List<string>();

            // With a configured name, LIST UPS is never sent, so descriptions stays empty and
            // commit passes a null description.
            if (_upsName != string.Empty) { upsNames.Add(_upsName); }

            //  Else enumerate the UPSes the server knows.

            else

            {
              var lines = client.SendCommand("LIST UPS", true, timeoutSeconds);

              if (lines == null)
              {
                // The reason is chosen in order: the server's error line if there is one, then a
                // closed connection, otherwise an empty listing.
                if (client.GetLastLine() != string.Empty) { _lastError = "LIST UPS failed - " + client.GetLastLine(); }
                else if (!client.IsConnected()) { _lastError = "server closed the connection"; }
                else { _lastError = "no UPS found on server"; }

                onConsole?.Invoke("(query) " + _lastError);

                offline();

                return false;
              }

              foreach (string line in lines)
              {
                List<string> parts = TcpLineClient.SplitArguments(line);

                // Only lines that split into at least "UPS" and a name count; a third part becomes
                // the description, and without one the description is an empty string.
                if (parts.Count < 2 || parts[0] != "UPS") { continue; }

                upsNames.Add(parts[1]);
                upsDescriptions[parts[1]] = parts.Count > 2 ? parts[2] : string.Empty;
              }

              // The pass still goes on to commit with no data, where every known UPS is taken
              // offline and the pass returns false.
              if (upsNames.Count == 0) { _lastError = "no UPS found on server"; }
            }

            //  And read the variables of each UPS.

            foreach (string name in upsNames)
            {
              List<string> varLines = client.SendCommand("LIST VAR " + name, true, timeoutSeconds);

              //  A null list with no error text means the UPS is not known by the server, which fails the pass.

              if (varLines == null && client.GetLastLine() == string.Empty)
              {
                _lastError = "UPS not known by the server: " + name;

                onConsole?.Invoke("(query) " + _lastError);

                offline();

                return false;
              }

              if (varLines == null) { _lastError = name + " - " + client.GetLastLine(); upsVariables[name] = null; continue; }

              //  Gather the variables, of each line, "VAR " plus UPS name plus name plus value.

              var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

              foreach (string varLine in varLines)
              {
                List<string> varParts = TcpLineClient.SplitArguments(varLine);

                if (varParts.Count < 4 || varParts[0] != "VAR") { continue; }

                // The second part (the UPS name) is ignored. Only lines with at least four parts
                // count, and a variable that appears twice keeps the last value.
                variables[varParts[2]] = varParts[3];
              }

              // A list with no ups.status variable is treated like an unreadable UPS and stored as
              // null.
              if (variables.ContainsKey("ups.status")) { upsVariables[name] = variables; }

              //  Else skip the malformed entry.

              else { _lastError = name + " - returned a malformed variable list"; upsVariables[name] = null; }
            }
          }
          finally { if (client != null) { client.Dispose(); } }

          //  Commit - apply the gathered data to the UPSes.

          return commit(generation, upsVariables, upsDescriptions);
        }
      }
      catch (Exception ex) { onException?.Invoke("(query) -> ()", ex); }

      return false;
    }

    private bool commit(int generation, Dictionary<string, Dictionary<string, string>> upsData, Dictionary<string, string> descriptions)
    {
      onConsole?.Invoke("(commit) -> (ups count) " + upsData.Count);

      List<NutUps> addedUps = new List<NutUps>();
      NutUps ups;

      List<SOLNOTECBaseDevice> devices = new List<SOLNOTECBaseDevice>();
      List<NutUps> reported = new List<NutUps>();

      lock (_upsLock)
      {
        // Data from a pass that started before a Dispose or Link is discarded whole, so an earlier
        // link cannot change the current UPS set.
        if (generation != _linkGeneration || !_linkActive) { return false; }

        foreach (KeyValuePair<string, Dictionary<string, string>> entry in upsData)
        {
          if (!_ups.TryGetValue(entry.Key, out ups))
          {
            //  A UPS whose variables could not be read is not added.

            if (entry.Value == null) { continue; }

            ups = new NutUps(this, entry.Key);

            ups.AttachConsole(onConsole);

            _ups[entry.Key] = ups;

            addedUps.Add(ups);
          }

          //  A UPS whose variables could not be read - take its devices offline.

          if (entry.Value == null) { devices.AddRange(ups.ApplyAvailability(false)); continue; }

          //  Commit the UPS and all its associated devices.

          descriptions.TryGetValue(entry.Key, out string description);

          // Both calls return the devices they changed, and these are gathered to be notified
          // after the lock is released.
          devices.AddRange(ups.Refresh(entry.Value, description, lowRuntimeMinutes));
          devices.AddRange(ups.ApplyAvailability(true));

          //  Indicate the UPS status has been returned from the server.

          reported.Add(ups);
        }

        //  Any previously enumerated UPS that is missing from this pass is taken offline the same way.

        foreach (NutUps missing in _ups.Values.Where(q => !upsData.ContainsKey(q.Name))) { devices.AddRange(missing.ApplyAvailability(false)); }
      }

      //  If we successfully got the UPS list, then this SOLNOTECNut is marked as being online.

      if (reported.Count > 0) { isOnline = true; isLinked = true; }

      //  Else this SOLNOTECNut is marked as being offline.

      else { isOnline = false; }

      //  Notify the controller of all the NEW UPSes.

      foreach (NutUps added in addedUps)
      {
        // Each new UPS is announced through its two sensor devices, and this happens before any
        // onUpdate for them.
        onAdd?.Invoke(added.OnBattery);
        onAdd?.Invoke(added.BatteryLow);
      }

      //  Notify the controller of each changed device once.

      foreach (SOLNOTECBaseDevice device in devices.Distinct().Where(q => q != null)) { onUpdate?.Invoke(device); }

      //  Notify anyone interested of the UPSes whose status was returned.

      foreach (NutUps status in reported) { onStatus?.Invoke(status); }

      //  True if we returned at least one UPS status.

      return reported.Count > 0;
    }

    //  Mark all known UPSes as being offline.

    private void offline()
    {
      // Collects the changed devices under the lock and notifies them after releasing it. It
      // leaves isLinked unchanged.
      onConsole?.Invoke("(offline) -> ()");

      isOnline = false;

      List<SOLNOTECBaseDevice> devices = new List<SOLNOTECBaseDevice>();

      lock (_upsLock)
      {
        foreach (NutUps ups in _ups.Values) { devices.AddRange(ups.ApplyAvailability(false)); }
      }

      foreach (SOLNOTECBaseDevice device in devices) { onUpdate?.Invoke(device); }
    }

    #endregion
  }

}
