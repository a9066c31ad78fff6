using System.Collections.Generic;

namespace NetDataLib
{
    /// <summary>
    /// Whether warnings of each priority, by its name, are logged, shown and sent. A priority with
    /// no behaviour is none of these.
    /// </summary>
    public class WarningBehaviourCollection
    {
        private class WarningBehaviour
        {
            public bool mLog;
            public bool mShow;
            public bool mSend;
        }

        private Dictionary<string, WarningBehaviour> mBehaviours = new Dictionary<string, WarningBehaviour>();

        public int Count
        {
            get { return mBehaviours.Count; }
        }

        /// <summary>
        /// Sets the behaviour of a priority, replacing any earlier one.
        /// </summary>
        public void AddBehaviour(string aPriority, bool aLog, bool aShow, bool aSend)
        {
            mBehaviours[aPriority] = new WarningBehaviour { mLog = aLog, mShow = aShow, mSend = aSend };
        }

        public bool LogWarning(string aPriority)
        {
            WarningBehaviour tBehaviour;
            return mBehaviours.TryGetValue(aPriority, out tBehaviour) && tBehaviour.mLog;
        }

        public bool ShowWarning(string aPriority)
        {
            WarningBehaviour tBehaviour;
            return mBehaviours.TryGetValue(aPriority, out tBehaviour) && tBehaviour.mShow;
        }

        public bool SendWarning(string aPriority)
        {
            WarningBehaviour tBehaviour;
            return mBehaviours.TryGetValue(aPriority, out tBehaviour) && tBehaviour.mSend;
        }
    }
}
