using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Net;

namespace AysnHelper
{
    public class RequestState
    {
        public HttpWebRequest request;

        public HttpWebResponse response;

        public Stream streamResponse;

        public bool bTimeOut;

        /// <summary>
        /// bTimeOut starts at the bool default of false.
        /// </summary>
        public RequestState()
        {
            request = null;
            streamResponse = null;
        }
    }

    /// <summary>
    /// Holds a mutable bool by reference so that a flag changed by one thread is seen through the
    /// same dictionary entry by another.
    /// </summary>
    class BooleanEx
    {
        public bool bBool { get; set; }
    }

    class AsynRequestHelper
    {
        /// <summary>
        /// 同步对象列表
        /// </summary>
        private static Dictionary<int, Mutex> mutexList = new Dictionary<int, Mutex>();

        /// <summary>
        /// 异步状态对象列表
        /// </summary>
        private static Dictionary<int, BooleanEx> abortFlagList = new Dictionary<int, BooleanEx>();

        /// <summary>
        /// 异步请求链接超时异步对象集合
        /// </summary>
        private static Dictionary<int, RequestState> myRequestStateList = new Dictionary<int, RequestState>();

        /// <summary>
        /// 私有构造方法
        /// </summary>
        private AsynRequestHelper()
        {
        }

        /// <summary>
        /// 请求超时回调方法
        /// </summary>
        /// <param name="state"></param>
        /// <param name="timedOut"></param>
        private static void TimeoutCallback(Object state, bool timedOut)
        {
            RequestState req = state as RequestState;

            if (req == null)
            {
                return;
            }
            // bTimeOut is set whether or not the wait timed out. Because the wait is registered to
            // run once, this callback fires a single time, either when the request completes or
            // when req.Timeout elapses.
            req.bTimeOut = timedOut;
        
            if (timedOut)
            {
                // Aborting makes the pending End call throw a WebException, so a timed-out request
                // surfaces as an exception rather than a result.
                req.request.Abort();
            }
        }

        /// <summary>
        /// 检查是否强制停止
        /// </summary>
        /// <returns></returns>
        public static bool isForceQuit()
        {
            // Creates the thread's flag on first use, so a thread that has never been cancelled
            // gets false.
            int threadId = AppDomain.GetCurrentThreadId();
            BooleanEx abortFlag = createAbortFlag(threadId);
            return abortFlag.bBool;
        }

        /// <summary>
        /// 上锁
        /// </summary>
        /// <param name="threadId"></param>
        public static void Lock(int threadId)
        {
            // A Mutex belongs to the thread that acquired it. UnLock must run on that same thread,
            // or ReleaseMutex throws.
            Mutex m = createMutex(threadId);
            m.WaitOne();
        }


        /// <summary>
        /// 解锁
        /// </summary>
        /// <param name="threadId"></param>
        public static void UnLock(int threadId)
        {
            Mutex m = createMutex(threadId);
            m.ReleaseMutex();
        }

        /// <summary>
        /// 上锁
        /// </summary>
        public static void Lock()
        {
            // Keys are the current thread's id, so Lock and UnLock without arguments must be
            // called on the same thread.
            int threadId = AppDomain.GetCurrentThreadId();
            Mutex m = createMutex(threadId);
            m.WaitOne();
        }


        /// <summary>
        /// 解锁
        /// </summary>
        public static void UnLock()
        {
            int threadId = AppDomain.GetCurrentThreadId();
            Mutex m = createMutex(threadId);
            m.ReleaseMutex();
        }

        /// <summary>
        /// 取消线程正在进行的数据连接请求
        /// </summary>
        /// <param name="threadId">线程编号</param>
        public static void cancelRequest(int threadId)
        {
            BooleanEx abortFlag = createAbortFlag(threadId);
            RequestState myRequestState=createRequestState(threadId);
            abortFlag.bBool = true;
            // The abort closes a request already in flight, and the flag stops a polling loop that
            // has not yet finished.
            if (myRequestState.request != null)
            {
                myRequestState.request.Abort();
            }
            // Waits until the thread that owns this id releases its mutex, so it returns only once
            // that thread's locked section has ended. If no thread holds the mutex, the lock and
            // unlock pair returns at once. The flag is then cleared, so that the thread's later
            // requests run.
            Lock(threadId);
            UnLock(threadId);
            abortFlag.bBool = false;
        }

        /// <summary>
        /// 启动异步请求连接读取流
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static Stream GetRequestStream(WebRequest req)
        { 
            BooleanEx abortFlag= createAbortFlag();
            RequestState myRequestState= createRequestState();
           
            // The cast throws InvalidCastException for a non-HTTP request, before anything is
            // stored or started.
            myRequestState.request = (HttpWebRequest)req; 
            IAsyncResult result = null;

            try
            {
                result = req.BeginGetRequestStream(null, null);
      
                // With executeOnlyOnce set to true, the callback runs once, either on completion
                // or after req.Timeout milliseconds. Its setting of bTimeOut is what ends the loop
                // below on timeout.
                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle,new WaitOrTimerCallback(TimeoutCallback), myRequestState, req.Timeout, true);
      
                // Polls every 10 ms. The abort flag is checked here because cancelRequest may set
                // it from another thread while the request is still pending.
                while (!result.IsCompleted && !myRequestState.bTimeOut)
                {
                    Console.Write(string.Format("GetRequsetStream is {0} Complete", result.IsCompleted ? "" : "Not"));
                    if (abortFlag.bBool)
                    {
                        // Thrown as a WebException so that the catch below also aborts the request
                        // before rethrowing.
                        throw new WebException("AobrtRequest",new Exception());
                    }
                    Thread.Sleep(10);
                }

                return req.EndGetRequestStream(result);
            }
            catch (System.Net.WebException ee)
            {
                // Aborts the request on every WebException, including timeouts and cancellations,
                // before passing the exception to the caller.
                req.Abort();
                throw ee;
            }
        }

        /// <summary>
        /// 启动异步请求连接响应请求
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        public static WebResponse GetResponse(WebRequest req)
        {
            BooleanEx abortFlag = createAbortFlag();
            RequestState myRequestState = createRequestState();

            myRequestState.request = (HttpWebRequest)req;
            IAsyncResult result = null;

            try
            {
                result = req.BeginGetResponse(null, null);

                ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), myRequestState, req.Timeout, true);

                // Ends by completion, timeout, or abort, as in GetRequestStream.
                while (!result.IsCompleted && !myRequestState.bTimeOut)
                {
                    Console.Write(string.Format("GetResponse is {0} Complete", result.IsCompleted ? "" : "Not"));
                    if (abortFlag.bBool)
                    {
                        throw new WebException("AobrtRequest", new Exception());
                    }
                    Thread.Sleep(10);
                }

                return req.EndGetResponse(result);
            }
            catch (System.Net.WebException ee)
            {
                req.Abort();
                throw ee;
            }
        }

        /// <summary>
        ///  创建线程中断控制中断对象
        /// </summary>
        /// <returns></returns>
        private static BooleanEx createAbortFlag()
        {
            int threadId = AppDomain.GetCurrentThreadId();
            return createAbortFlag(threadId);
        }

        /// <summary>
        /// 创建线程中断控制中断对象
        /// </summary>
        /// <param name="threadId"></param>
        /// <returns></returns>
        private static BooleanEx createAbortFlag(int threadId)
        {
            BooleanEx abortFlag = null;
            // cancelRequest runs this for another thread's id, so the list is locked.
            lock (abortFlagList)
            {
                //判断线程状态中断队列中是否存在此线程编号的线程状态对象
                if (!abortFlagList.TryGetValue(threadId, out abortFlag))
                {
                    // 如果 不存在创建该线程的线程状态对象
                    abortFlag = new BooleanEx();
                    // A new flag starts out false. cancelRequest sets it back to false once the
                    // thread has left its locked section.
                    abortFlag.bBool = false;
                    // 将创建完成的对象放入线程状态对象集合中
                    abortFlagList.Add(threadId, abortFlag);
                }
            }
            return abortFlag;
        }

        /// <summary>
        /// 创建线程请求异步执行对象
        /// </summary>
        /// <returns></returns>
        private static RequestState createRequestState()
        {
            int threadId = AppDomain.GetCurrentThreadId();
            return createRequestState(threadId);
        }

        /// <summary>
        /// 创建线程请求异步执行对象
        /// </summary>
        /// <param name="threadId"></param>
        /// <returns></returns>
        private static RequestState createRequestState(int threadId)
        {
            RequestState myRequestState = null;
            lock (myRequestStateList)
            {
                //判断请求异步执行对象中是否存在此线程编号的请求执行对象
                if (!myRequestStateList.TryGetValue(threadId, out myRequestState))
                {
                    // 如果 不存在创建该线程的请求执行对象
                    myRequestState = new RequestState();
                    // 将创建完成的对象放入请求执行对象集合中
                    myRequestStateList.Add(threadId, myRequestState);
                }
            }
            return myRequestState;
        }

        /// <summary>
        /// 创建同步信号对象
        /// </summary>
        /// <returns></returns>
        private static Mutex createMutex()
        {
            int threadId = AppDomain.GetCurrentThreadId();
            return createMutex(threadId);
        }

        /// <summary>
        /// 创建同步信号对象
        /// </summary>
        /// <param name="threadId"></param>
        /// <returns></returns>
        private static Mutex createMutex(int threadId)
        {
            Mutex mutex = null;
            lock (mutexList)
            {
                //判断同步信号集合中是否存在此线程编号的线程同步信号
                if (!mutexList.TryGetValue(threadId, out mutex))
                {
                    // 如果 不存在创建该线程编号的线程同步信号,传入false，创建时不占有该信号
                    mutex = new Mutex(false);
                    // 将创建完成的信号放入信号集合中
                    mutexList.Add(threadId, mutex);
                }
            }
            return mutex;
        }
    }
}
