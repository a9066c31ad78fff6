using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace NetDataLib
{
  /// <summary>
  /// A class for logging the update times of a plugin-parameter.
  /// Contains a list of updates per parameter so that we can check updates
  /// for a given plugin-parameter
  /// </summary>
  public class ParameterLogger
  {
    static private ParameterLogger _instance = null;

    /// <summary>
    /// Get access to the ParameterLogger
    /// </summary>
    static public ParameterLogger Get()
    {
      // Created lazily on the first call. Every later call returns the same instance, since the
      // constructor is private.
      if (_instance == null)
      {
        _instance = new ParameterLogger();
      }

      return _instance;
    }

    /// <summary>
    /// The IntervalEvent is used for displaying filtered events in the Logger
    /// </summary>
    [Serializable]
    public class IntervalEvent
    {
      /// <summary>
      /// With this constructor Time stays DateTime.MinValue, IntervalMs stays 0 and Value stays
      /// null until set.
      /// </summary>
      public IntervalEvent()
      {
      }

      public IntervalEvent(DateTime aTime, TimeSpan aInterval, string aValue)
      {
        Time = aTime;
        // keep resolution down to microseconds
        IntervalMs = aInterval.TotalMilliseconds;
        Value = aValue;
      }

      public DateTime Time
      {
        get;
        set;
      }

      public double IntervalMs
      {
        get;
        set;
      }

      public string Value
      {
        get;
        set;
      }
    }

    /// <summary>
    /// ParameterLoggerItem, contains the list of updates for one parameter
    /// </summary>
    [Serializable]
    [Description("Logger item")]
    public class ParameterLoggerItem
    {
      /// <summary>
      /// Change list for all parameter logging
      /// </summary>
      static private BindingList<String> changes = new BindingList<String>();
      /// <summary>
      /// The list is static, so every item returns the same list holding the changes of all
      /// parameters. Removing or resetting an item leaves its entries in place.
      /// </summary>
      [Category("Log for all parameters")]
      public BindingList<String> Changes
      {
        get { return changes; }
      }

      /// <summary>
      /// Defaults to true, but nothing is recorded unless ParameterLogger.LoggingEnabled is also
      /// set, and that one starts out false.
      /// </summary>
      private bool loggingEnabled = true;
      /// <summary>
      /// Enables logging per parameter, the ParameterLogger.Get().Enabled must
      /// also be enabled.
      /// </summary>
      [Category("Settings")]
      public bool LoggingEnabled
      {
        get
        {
          return loggingEnabled;
        }
        set
        {
          loggingEnabled = value;
        }
      }

      // The name of the plugin-parameter being logged
      private string parameterName = "";

      /// <summary>
      /// The parameter name (user defined)
      /// </summary>
      [Category("Identification")]
      public string ParameterName
      {
        get
        {
          return parameterName;
        }
      }

      /// <summary>
      /// Gaps longer than this, 2000 ms by default, are recorded in ListOfEventsOutsideMaxInterval.
      /// Changing it affects later updates only.
      /// </summary>
      private double maxParamUpdateIntervalMs = 2000;

      /// <summary>
      /// Max interval in ms that is allowed without an update of the parameter
      /// </summary>
      [Category("Settings")]
      [Description("Maximum interval (in ms) that is allowed without logging.")]
      public double MaxParamUpdateIntervalMs
      {
        get
        {
          return maxParamUpdateIntervalMs;
        }
        set
        {
          maxParamUpdateIntervalMs = value;
        }
      }

      /// <summary>
      /// Number of parameter updates that happened outside the interval (MaxParamUpdateIntervalMs).
      /// </summary>
      [Category("Results")]
      public Int32 NumOfParamUpdatesOutsideInterval
      {
        get
        {
          return outsideParamUpdateIntervalList.Count;
        }
      }

      private BindingList<IntervalEvent> outsideParamUpdateIntervalList = new BindingList<IntervalEvent>();

      /// <summary>
      /// The interval and time of all parameter updates that happened outside the expected interval (MaxParamUpdateIntervalMs).
      /// </summary>
      [Category("Results")]
      public BindingList<IntervalEvent> ListOfEventsOutsideMaxInterval
      {
        get
        {
          return outsideParamUpdateIntervalList;
        }
      }


      /// <summary>
      /// The last value of the parameter
      /// </summary>
      [Category("Results")]
      public string Value
      {
        get
        {
          return value;
        }
      }

      private DateTime firstParameterChange = DateTime.MinValue;

      /// <summary>
      /// Time when the parameter was first updated
      /// </summary>
      [Category("Results")]
      public string FirstParameterChange
      {
        get
        {
          // Shows 0001-01-01 00:00:00.000 until the first accepted update.
          return firstParameterChange.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
      }

      private DateTime lastParameterChange = DateTime.MinValue;

      /// <summary>
      /// Time when the parameter was last updated
      /// </summary>
      [Category("Results")]
      public string LastParameterChange
      {
        get
        {
          return lastParameterChange.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
      }

      private long updates = 0;

      /// <summary>
      /// Number of updates since the first parameter change until the last one.
      /// </summary>
      [Category("Statistics")]
      public long NumOfUpdates
      {
        get
        {
          return updates;
        }
      }

      // Minimum interval
      public double minIntervalMs = System.Double.MaxValue;

      /// <summary>
      /// Minimum interval between updates
      /// </summary>
      [Category("Statistics")]
      public double MinIntervalBetweenUpdates
      {
        get
        {
          // Reads Double.MaxValue until a second update has been accepted. After that it is never
          // below 50 ms, since closer updates are dropped.
          return minIntervalMs;
        }
      }

      // Maximum interval
      public double maxIntervalMs = System.Double.MinValue;

      /// <summary>
      /// Maximum interval between updates
      /// </summary>
      [Category("Statistics")]
      public double MaxIntervalBetweenUpdates
      {
        get
        {
          // Reads Double.MinValue, the most negative double, until a second update has been
          // accepted.
          return maxIntervalMs;
        }
      }

      /// <summary>
      /// Mean interval between updates
      /// </summary>
      [Category("Statistics")]
      public double MeanIntervalBetweenUpdates
      {
        get
        {
          if (updates < 2)
          {
            return 0;
          }
          // Span from the first to the last accepted change divided by the intervals between
          // updates. Updates at 0, 100 and 200 ms give 200 / 2 = 100 ms, and a single update gives 0.
          return ((lastParameterChange - firstParameterChange).TotalMilliseconds) / (updates - 1);
        }
      }

      // The last logged value for the parameter
      private string value;

      /// <summary>
      /// Construct a new ParameterLoggerItem
      /// </summary>
      public ParameterLoggerItem()
      {
      }
      
      /// <summary>
      /// Construct a new ParameterLoggerItem
      /// </summary>
      /// <param name="paramName">Parameter name</param>
      public ParameterLoggerItem(string paramName)
      {
        parameterName = paramName;
      }

      /// <summary>
      /// Trigger an update (when a parameter value change)
      /// </summary>
      /// <param name="aValue">The latest value for the parameter</param>
      public void OnParameterChanged(String aValue)
      {
        // Minimum time for not logging an update
        const int minimumTimeForChangeMs = 50;

        // On the first call lastParameterChange is DateTime.MinValue, so the gap is huge and the
        // update is never skipped.
        TimeSpan sinceLastUpdate = DateTime.Now - lastParameterChange;
        // Updates within 50 ms of the last accepted one are dropped entirely, leaving value,
        // counters and lists unchanged. The next gap is still measured from that earlier update.
        if (sinceLastUpdate < new TimeSpan(0, 0, 0, 0, minimumTimeForChangeMs))
        {
          // too recent update, skip it
          return;
        }

        value = aValue;

        // Read again from the clock, so it can be slightly later than the time used for the gap
        // above.
        lastParameterChange = DateTime.Now;

        // first update - no updates, get initial time
        if (updates == 0)
        {
          // The first update sets no interval statistics, since there is no earlier update to
          // measure from.
          firstParameterChange = DateTime.Now;
        }
        else
        {
          // check interval greater then max
          if (sinceLastUpdate.TotalMilliseconds > maxParamUpdateIntervalMs)
          {
            // The recorded event carries the new value and the gap that preceded it.
            ListOfEventsOutsideMaxInterval.Add(new IntervalEvent(DateTime.Now, sinceLastUpdate, value));
          }

          // check for new min interval;
          if (sinceLastUpdate.TotalMilliseconds < minIntervalMs)
          {
            minIntervalMs = sinceLastUpdate.TotalMilliseconds;
          }

          // check for new max interval
          if (sinceLastUpdate.TotalMilliseconds > maxIntervalMs)
          {
            maxIntervalMs = sinceLastUpdate.TotalMilliseconds;
          }
        }

        // add change to list
        changes.Add(ParameterName + ", " + value + ", " + LastParameterChange);

        // increase number of updates
        updates++;
      }

      /// <summary>
      /// Return a string for displaying in GUI
      /// </summary>
      public override String ToString()
      {
        return ParameterName;
      }
    }

    private BindingList<ParameterLoggerItem> logItems = new BindingList<ParameterLoggerItem>();

    /// <summary>
    /// Log Item for each parameter
    /// </summary>
    public BindingList<ParameterLoggerItem> LogItems
    {
      get { return logItems; }
    }

    /// <summary>
    /// Private contructor (used by Get())
    /// </summary>
    private ParameterLogger()
    {
    }

    /// <summary>
    /// Enable/disable the logger
    /// </summary>
    public bool LoggingEnabled
    {
      get;
      set;
    }

    /// <summary>
    /// Get the logger item for a parameter with 'parameterName'
    /// </summary>
    /// <param name="parameterName">Name of the parameter</param>
    /// <returns>The parameter logger item for the parameter, if any</returns>
    public ParameterLoggerItem GetLogging(string parameterName)
    {
      // Exact, case-sensitive match; the first item with the name is returned.
      foreach (ParameterLoggerItem li in LogItems)
      {
        if (li.ParameterName == parameterName)
        {
          return li;
        }
      }

      return null;
    }

    /// <summary>
    /// Add a logging item for a parameter
    /// </summary>
    /// <param name="parameterName">Parameter name</param>
    /// <returns>Parameter name</returns>
    public string AddLogging(string parameterName)
    {
      // if the item already exists, reset it
      if (GetLogging(parameterName) != null)
      {
        // Resetting replaces the item with a new one at the end of LogItems. Its statistics and
        // its LoggingEnabled and MaxParamUpdateIntervalMs settings go back to their defaults.
        ResetLogging(parameterName);
      }
      else
      {
        // add the log item
        logItems.Add(new ParameterLoggerItem(parameterName));
      }

      return parameterName;
    }

    /// <summary>
    /// Delete a logging item for a parameter (if any)
    /// </summary>
    /// <param name="parameterName"></param>
    public void DeleteLogging(string parameterName)
    {
      ParameterLoggerItem li = GetLogging(parameterName);

      if (li != null)
      {
        logItems.Remove(li);
      }
    }

    /// <summary>
    /// Reset a logging item for a parameter (if any)
    /// </summary>
    /// <param name="parameterName"></param>
    public void ResetLogging(string parameterName)
    {
      try
      {
        ParameterLoggerItem li = GetLogging(parameterName);
        if (li != null)
        {
          logItems.Remove(li);
        }
        // Added even when no item existed, so this also creates one. Any exception is swallowed.
        logItems.Add(new ParameterLoggerItem(parameterName));
      }
      catch (System.Exception)
      {
      }
    }

    /// <summary>
    /// On parameter changed - trigger update
    /// </summary>
    /// <param name="parameterName">Name of the parameter</param>
    /// <param name="value">The new value of the parameter</param>
    public void OnParameterChanged(string parameterName, string value)
    {
      // Off by default, since the auto-property starts false.
      if (LoggingEnabled == false)
      {
        return;
      }

      foreach (ParameterLoggerItem li in logItems)
      {
        // Matches by suffix, so "Plugin_Speed" reaches the item named "Speed" while a plain
        // "Speed" does not. Every matching item is updated, not only the first.
        if (li.LoggingEnabled == true && parameterName.EndsWith("_" + li.ParameterName))
        {
          li.OnParameterChanged(value);
        }
      }
    }
  }
}
