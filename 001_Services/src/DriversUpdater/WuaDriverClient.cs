/*
 * Queries the Windows Update Agent through late-bound COM for driver updates that are not
 * installed and not hidden, then downloads and installs a chosen subset. Search wraps each
 * returned update in an OptionalDriver whose Handle keeps the live COM object. Download and
 * Install later rebuild an update collection from those handles. All three methods share one
 * lazily created session. Results are matched back to drivers by position, so each collection must
 * be built in the same order as the list it reports on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.DriversUpdater
{
  public class WuaDriverClient : IWindowsUpdateDrivers
  {
    /// <summary>
    /// The search filter keeps only drivers that are not yet installed and not hidden.
    /// </summary>
    public const string Criteria = "IsInstalled=0 and IsHidden=0 and Type='Driver'";

    /// <summary>
    /// Holds the session COM object, which is created on first use of Session and reused
    /// afterwards.
    /// </summary>
    private object _session;

    // WindowsUpdateSession
    private dynamic Session
    {
      get
      {
        return _session ??
               (_session = Activator.CreateInstance(
                 Type.GetTypeFromProgID("Microsoft.Update.Session")));
      }
    }

    /// <summary>
    /// Returns an empty list when nothing matches; an exception from the search call itself
    /// propagates to the caller.
    /// </summary>
    public List<OptionalDriver> Search()
    {
      var drivers = new List<OptionalDriver>();

      // WindowsUpdateSearcher
      dynamic searcher = Session.CreateUpdateSearcher();

      // don't allow obsolete offline cache
      searcher.Online = true;

      // find all available and not hidden drivers
      dynamic result = searcher.Search(Criteria);

      for (var i = 0; i < result.Updates.Count; i++)
      {
        // each WindowsUpdate
        dynamic driver = result.Updates.Item(i);

        var optionalDriver = new OptionalDriver
        {
          Handle = driver
        };

        // Each property is read in its own try, so a missing or failing property leaves only that
        // field at its default instead of dropping the driver.
        try
        {
          optionalDriver.UpdateId = (string)driver.Identity.UpdateID;
        }
        catch (Exception)
        {
        }

        try
        {
          optionalDriver.Title = (string)driver.Title;
        }
        catch (Exception)
        {
        }

        try
        {
          optionalDriver.BrowseOnly = (bool)driver.BrowseOnly;
        }
        catch (Exception)
        {
        }

        // If the flag can't be read, the driver is treated as auto-selected.
        try
        {
          optionalDriver.AutoSelect = (bool)driver.AutoSelectOnWebSites;
        }
        catch (Exception)
        {
          optionalDriver.AutoSelect = true;
        }

        try
        {
          optionalDriver.DriverClass = (string)driver.DriverClass;
        }
        catch (Exception)
        {
        }

        try
        {
          optionalDriver.Manufacturer = (string)driver.DriverManufacturer;
        }
        catch (Exception)
        {
        }

        try
        {
          optionalDriver.Model = (string)driver.DriverModel;
        }
        catch (Exception)
        {
        }

        try
        {
          optionalDriver.HardwareId = (string)driver.DriverHardwareID;
        }
        catch (Exception)
        {
        }

        try
        {
          optionalDriver.VerDate = (DateTime)driver.DriverVerDate;
        }
        catch (Exception)
        {
        }

        drivers.Add(optionalDriver);
      }

      return drivers;
    }

    /// <summary>
    /// Builds a COM update collection in the enumeration order of drivers, which Download and
    /// Install rely on when they index results.
    /// </summary>
    private object Collection(IEnumerable<OptionalDriver> drivers)
    {
      // UpdateCollection
      // microsoft documentation is showing that UpdateCollection has
      // inheritance to IDispatch see:
      // https://msdn.microsoft.com/en-us/library/windows/desktop/aa386106(v=vs.85).aspx
      dynamic collection = Activator.CreateInstance(
        Type.GetTypeFromProgID("Microsoft.Update.UpdateColl"));

      foreach (var driver in drivers)
      {
        // WindowsUpdate
        dynamic windowsUpdate = driver.Handle;

        // A failure to read or accept the EULA is ignored, and the update is still added.
        try
        {
          // don't ask
          if (!(bool)windowsUpdate.EulaAccepted)
            windowsUpdate.AcceptEula();
        }
        catch (Exception)
        {
        }

        // add an update to the collection
        collection.Add(windowsUpdate);
      }
      return collection;
    }

    // To install a driver, use the Download and Install methods of the
    // Windows Update Agent API. If the Status property of the update
    // indicates success, then call IInstaller::Commit to finalize the
    // installation.
    // https://msdn.microsoft.com/en-us/library/windows/desktop/hh404890%28v=vs.85%29.aspx
    // https://msdn.microsoft.com/en-us/library/windows/desktop/aa387103%28v=vs.85%29.aspx
    public Dictionary<OptionalDriver, string> Download(
      IList<OptionalDriver> drivers)
    {
      var errors = new Dictionary<OptionalDriver, string>();

      // Only drivers that still hold a COM handle can be passed to the downloader.
      var availableDrivers = drivers
        .Where(d => d.Handle != null)
        .ToList();

      // mark non-available updates
      foreach (var driver in drivers.Where(d => d.Handle == null))
      {
        errors[driver] = "no longer offered by Windows Update";
      }

      if (availableDrivers.Count == 0)
      {
        // list is empty then return list of errors
        return errors;
      }

      // UpdateDownloader
      var downloader = Session.CreateUpdateDownloader();

      // UpdateCollection
      downloader.Updates = Collection(availableDrivers);

      // download the updates
      var downloadResult = downloader.Download();

      // Result i belongs to availableDrivers[i] because the collection was filled in that order.
      // If the result can't be read, the code stays 4, so the driver is reported as not
      // downloaded. Drivers that succeed get no entry.
      for (var i = 0; i < availableDrivers.Count; i++)
      {
        var resultCode = 4;
        try
        {
          resultCode = (int)downloadResult.GetUpdateResult(i).ResultCode;
        }
        catch (Exception)
        {
        }
        // 2 orderSucceeded
        // 3 orderSucceededWithErrors
        if (resultCode != 2 && resultCode != 3)
        {
          errors[availableDrivers[i]] = "couldn't download";
        }
      }

      return errors;
    }

    public Dictionary<OptionalDriver, DriverInstallOutcome> Install(
      IList<OptionalDriver> drivers, out bool rebootRequired)
    {
      var result = new Dictionary<OptionalDriver, DriverInstallOutcome>();

      // Set first so it has a value on the early return and when the result property can't be
      // read.
      rebootRequired = false;

      var availableDrivers = drivers
        .Where(d => d.Handle != null)
        .ToList();

      // Unlike Download, drivers without a handle get no entry in the returned result.
      if (availableDrivers.Count == 0) return result;

      // UpdateInstaller
      var installer = Session.CreateUpdateInstaller();

      // UpdateCollection
      installer.Updates = Collection(availableDrivers);

      dynamic installationResult = installer.Install();

      try
      {
        rebootRequired = (bool)installationResult.RebootRequired;
      }
      catch (Exception)
      {
      }

      for (var i = 0; i < availableDrivers.Count; i++)
      {
        var resultCode = 4;
        try
        {
          resultCode = (int)installationResult.GetUpdateResult(i).ResultCode;
        }
        catch (Exception)
        {
        }
        // For example, code 2 gives Succeeded, 3 gives SucceededWithErrors and 5 gives Aborted,
        // while 4, also kept when the result can't be read, gives Failed as in Download, and any
        // other value gives NotStarted.
        result[availableDrivers[i]] = resultCode == 5
          ? DriverInstallOutcome.Aborted
          : resultCode == 4
            ? DriverInstallOutcome.Failed
            : resultCode == 3
              ? DriverInstallOutcome.SucceededWithErrors
              : resultCode != 2
                ? DriverInstallOutcome.NotStarted
                : DriverInstallOutcome.Succeeded;
      }

      return result;
    }
  }
}
