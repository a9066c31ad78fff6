/*
 * Exercises the shared ParameterLogger from Get: an item registered under a name is fed by
 * OnParameterChanged calls whose name ends in that name, and it tracks value, update count,
 * interval statistics, late events and change history. Both facts use the same instance, so each
 * turns LoggingEnabled on first and off at the end.
 */
using System.Threading;
using Xunit;

namespace NetDataLib.Tests
{
    public class ParameterLoggerTests
    {
        [Fact]
        public void SuffixedParameterChangesUpdateTheItem()
        {
            ParameterLogger tLogger = ParameterLogger.Get();
            tLogger.LoggingEnabled = true;
            tLogger.AddLogging("Speed");
            ParameterLogger.ParameterLoggerItem tItem = tLogger.GetLogging("Speed");

            // Expected trace: "1" counts; "too soon", arriving at once after it, is not counted;
            // "2" and "3" each come about 100 ms later and count. That gives 3 updates and
            // intervals near 100 ms.
            tLogger.OnParameterChanged("Plugin_Speed", "1");
            tLogger.OnParameterChanged("Plugin_Speed", "too soon");
            Thread.Sleep(100);
            tLogger.OnParameterChanged("Plugin_Speed", "2");
            Thread.Sleep(100);
            tLogger.OnParameterChanged("Plugin_Speed", "3");
            // The bare name without a prefix is not applied, so Value is still "3" below.
            tLogger.OnParameterChanged("Speed", "plain");

            Assert.Equal("3", tItem.Value);
            Assert.Equal(3, tItem.NumOfUpdates);
            // The 95 to 1000 ms ranges leave room for timer jitter around the 100 ms sleeps.
            Assert.InRange(tItem.MinIntervalBetweenUpdates, 95, 1000);
            Assert.InRange(tItem.MaxIntervalBetweenUpdates, tItem.MinIntervalBetweenUpdates, 1000);
            Assert.InRange(tItem.MeanIntervalBetweenUpdates, 95, 1000);
            Assert.Empty(tItem.ListOfEventsOutsideMaxInterval);
            // The last history line ends with name, count and the time of the last change.
            Assert.EndsWith("Speed, 3, " + tItem.LastParameterChange, tItem.Changes[tItem.Changes.Count - 1]);
            Assert.True(string.CompareOrdinal(tItem.FirstParameterChange, tItem.LastParameterChange) < 0);

            // With the limit lowered to 50 ms, the next change 100 ms later lands in
            // ListOfEventsOutsideMaxInterval and is counted as outside.
            tItem.MaxParamUpdateIntervalMs = 50;
            Thread.Sleep(100);
            tLogger.OnParameterChanged("Plugin_Speed", "late");
            Assert.Equal("late", Assert.Single(tItem.ListOfEventsOutsideMaxInterval).Value);
            Assert.Equal(1, tItem.NumOfParamUpdatesOutsideInterval);

            // Once logging is off, the change is ignored and Value stays "late".
            tLogger.LoggingEnabled = false;
            Thread.Sleep(100);
            tLogger.OnParameterChanged("Plugin_Speed", "disabled");
            Assert.Equal("late", tItem.Value);
        }

        [Fact]
        public void ResetAndDeleteLogging()
        {
            ParameterLogger tLogger = ParameterLogger.Get();
            tLogger.LoggingEnabled = true;
            tLogger.AddLogging("Pressure");
            tLogger.OnParameterChanged("A_Pressure", "1");
            // A single update has no interval yet, so the mean is 0.
            Assert.Equal(0, tLogger.GetLogging("Pressure").MeanIntervalBetweenUpdates);

            tLogger.ResetLogging("Pressure");
            Assert.Equal(0, tLogger.GetLogging("Pressure").NumOfUpdates);
            // Adding a name that is already registered after a reset must not create a second
            // item.
            tLogger.AddLogging("Pressure");
            Assert.Single(tLogger.LogItems, aItem => aItem.ParameterName == "Pressure");

            tLogger.DeleteLogging("Pressure");
            Assert.Null(tLogger.GetLogging("Pressure"));
            tLogger.LoggingEnabled = false;
        }
    }
}
