using System;

namespace NetCommonLib
{
    /// <summary>
    /// A warning or exception report as it is logged, shown and sent between client and server.
    /// </summary>
    [Serializable]
    public class ExceptionData
    {
        public enum prio_enum
        {
            CRITICAL,
            HIGH,
            MEDIUM,
            LOW,
            DEFAULT,
            INFO,
            ASSERT,
            ERROR,
            TRACE
        }

        public enum type_enum
        {
            USER_GIVEN,
            SYSTEM
        }

        public string mMessage;
        public string mSource;
        public string mStackTrace;
        public string mTargetSite;
        public prio_enum mPriority;
        public string mParameters;
        public type_enum mType;
        public string mDestination;
        /// <summary>
        /// Local time at which the report was made.
        /// </summary>
        public DateTime mDateTime = DateTime.Now;

        /// <summary>
        /// For XmlSerializer.
        /// </summary>
        public ExceptionData()
        {
        }

        public ExceptionData(string aMessage, string aSource, string aStackTrace, string aTargetSite, prio_enum aPriority, string aParameters, type_enum aType, string aDestination)
        {
            mMessage = aMessage;
            mSource = aSource;
            mStackTrace = aStackTrace;
            mTargetSite = aTargetSite;
            mPriority = aPriority;
            mParameters = aParameters;
            mType = aType;
            mDestination = aDestination;
        }
    }
}
