/*
 * Sends ExceptionData through a network delegate when one is set, falling back to local delivery
 * if that delegate throws. Local delivery passes an exception to every handler added with
 * AddExceptionHandler, in the order they were added, but only when its destination is empty.
 */
using System;
using System.Collections;
using NetCommonLib;
using ProtoBuf;

using Lleap.Common;

namespace NetDataLib
{
    public class ExceptionHandling
    {
        private ArrayList mReceivedExceptionCallbackList = new ArrayList();

        protected ProcessExceptionDelegate mSendExceptionOnNetworkDelegate;

        public long SetException(ExceptionData aException)
        {
            if (mSendExceptionOnNetworkDelegate == null)
            {
                return ReportReceivedException(aException);
            }
            else
            {
                try
                {
                    return mSendExceptionOnNetworkDelegate(aException);
                }
                catch (Exception)
                {
                    ReportReceivedException(aException);
                    // -2 marks a failed network send, even though local delivery was attempted.
                    return -2;
                }
            }
        }

        public void AddExceptionHandler(ProcessExceptionDelegate aCallback)
        {
            mReceivedExceptionCallbackList.Add(aCallback);
        }

        public long ReportReceivedException(ExceptionData aException)
        {
            try
            {
                // A exception is destined for all. 
                String[] tAddressPoints = aException.mDestination.Split(new System.Char[] { '¤' });
                // Split always returns at least one part, so an empty first part decides it, as
                // for "" or "¤x".
                if (tAddressPoints.Length == 0 || tAddressPoints[0].Length == 0)
                {
                    foreach (ProcessExceptionDelegate tExceptionHandler in mReceivedExceptionCallbackList)
                    {
                        tExceptionHandler(aException);
                    }
                }
                
                // Also returns 0 for an addressed exception that reached no handler.
                return 0;
            }
            catch (Exception aE)
            {
                ClientWarningManager.get().reportException(aE);
                // A null mDestination or a throwing handler ends up here, and later handlers are
                // skipped.
                return -1;
            }
        }
    }
}
