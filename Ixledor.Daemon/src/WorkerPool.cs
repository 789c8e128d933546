using System;
using System.Collections;
using System.Threading;
using System.Runtime.Remoting;

using Ixledor.Library.Threading;
using log4net;

/// <summary>
/// Pool of threads ready to run arbitrary tasks.
/// </summary>
internal sealed class WorkerPool
{
    /// <summary>
    /// Number of worker threads waiting for work.
    /// </summary>
    private int idleThreadCount;
    /// <summary>
    /// The number of registered references
    /// </summary>
    private int referenceCount;
    /// <summary>
    /// Whether the pool has been released
    /// </summary>
    private bool released;

    static private WorkerPool instance;

    /// <summary>
    /// Queue of runnables waiting for a worker thread
    /// </summary>
    private Queue workQueue = new Queue();
    /// <summary>
    /// Signaled when a worker thread becomes idle
    /// </summary>
    private AutoResetEvent workerIdle = new AutoResetEvent(false);
    /// <summary>
    /// Worker threads - will eventually time out if idle.
    /// </summary>
    private ArrayList threads = new ArrayList();

    static private object instanceLock = new object();

    private static readonly ILog Log = LogManager.GetLogger(typeof(WorkerPool));

    /// <summary>
    /// Returns the shared pool and registers a reference to it.
    /// </summary>
    /// <returns>The shared pool</returns>
    /// <example>
    /// 1. Each user requests the pool and later calls Release() to drop its reference
    /// 2. Once the last reference is removed, the pool is stopped and its threads are aborted
    /// </example>
    static public WorkerPool GetInstance()
    {
        // Both counting and creation happen under instanceLock, so concurrent first callers get
        // the same instance and every call is counted.
        using (new SmartLock(StringLookup.tg(-1355936138), instanceLock))
        {
            if(instance == null)
                instance = new WorkerPool();
            instance.referenceCount++;
        }

        return instance;
        
    }
    /// <summary>
    /// Removes a registered reference; the last one stops the pool
    /// </summary>
    public void Release()
    {
        using (new SmartLock(StringLookup.tg(-1355936362), instanceLock))
        {
            // IF THIS IS NOT THE LAST REFERENCE, THEN RETURN
            if((--referenceCount) > 0)
                return;

            using (new SmartLock(StringLookup.tg(-1355936375), workQueue)) {
                released = true;
                // Wakes any Enqueue waiting on workerIdle, so it sees released and throws instead
                // of waiting out its full timeout.
                workerIdle.Set();
                workQueue.Clear();
                foreach(Thread tr in threads)
                   tr.Abort();
                threads.Clear();

            }

            // Clear the singleton if this is it
            if(this==instance)
                instance = null;
        }
    }

    /// <summary>
    /// Queues a runnable for execution
    /// </summary>
    /// <param name="executable">The runnable to queue (this thread must perform it's own synchronization)</param>
    /// <returns>true if successful, false if there are too many threads</returns>
    /// <example>
    /// 1. If a worker is idle, put the request on the queue and pulse the worker.
    /// 2. If there are fewer than 3 workers, put the request on the queue and create a new worker.
    /// 3. Otherwise wait briefly for a worker to become idle, then queue it or create a new worker.
    /// </example>
    public bool Enqueue(ThreadStart executable)
    {
        using (new SmartLock(StringLookup.tg(-1355936338), workQueue))
        {
            // Cannot queue if we have been "stopped"
            if(released)
                throw new RemotingException(StringLookup.tg(-1355936319));

            // recycle a thread wanting work	
            if (idleThreadCount > 0)
            {
                // The count is decremented here rather than by the worker, so two enqueues cannot
                // both claim the same idle thread.
                idleThreadCount--;
                workQueue.Enqueue (executable);
                Monitor.Pulse(workQueue);
                return true;
            }
            else if(threads.Count < 3)
            {
                workQueue.Enqueue (executable);
               CreateWorkerThread();
                return true;
            }
        }
        // wait for a thread to finish and VALIDATE that it didn't take our thread (it doesn't
        // work like a Monitor)
        workerIdle.WaitOne(500, false);
        using (new SmartLock(StringLookup.tg(-1355936285), workQueue)) {
            if(released)
                throw new RemotingException(StringLookup.tg(-1355936319));
            if(idleThreadCount > 0)
            {
                idleThreadCount--;
                workQueue.Enqueue (executable);
                Monitor.Pulse(workQueue);
            }
            else
            {
                // 1000 threads is the hard cap, and only this path returns false.
                if(threads.Count >= 1000)
                    return false;
                workQueue.Enqueue (executable);
               CreateWorkerThread();
            }
        }
        return true;
    }

    /// <summary>
    /// Creates the new worker Thread
    /// </summary>
    private void CreateWorkerThread()
    {
        Thread th = new Thread(new ThreadStart(WorkerLoop));
        threads.Add (th);
        // Background threads do not keep the process alive when the service shuts down.
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// The worker thread body - runs queued work until idle for too long
    /// </summary>
    private void WorkerLoop()
    {
        for(;;) 
        {
            ThreadStart executable = null;
	        do { 
                using (new SmartLock(StringLookup.tg(-1355936506), workQueue)) {
		        if (workQueue.Count > 0)
			        executable = (ThreadStart) workQueue.Dequeue();
		        else 
                {
			        idleThreadCount++;
			        // Signals any Enqueue waiting for an idle worker.
			        workerIdle.Set();
			        // A worker with no work for 20 s removes itself and exits, so the pool shrinks
			        // back when it is idle.
			        if(!Monitor.Wait(workQueue, 1000 * 20))
                    {
				        if (workQueue.Count > 0)
					        executable = (ThreadStart) workQueue.Dequeue();
				        else 
                        {
				            // An Enqueue may already have claimed this worker and had its task
				            // taken by another worker, so the count is not taken below 0.
				            if (idleThreadCount > 0)
				                idleThreadCount--;
				            // workerIdle is reset once no idle workers remain, so waiters are not
				            // woken when no worker is available.
				            if(idleThreadCount == 0)
                                workerIdle.Reset();
				            threads.Remove (Thread.CurrentThread);
				        return; // we're done - kill the thread
				        }
			        }
		        }
              }
            } while (executable == null);
            try 
            {
		        // perform execution WITHOUT holding lock
		        executable();
            }
            catch (Exception ex)
            {
                Log.Error("A queued task failed", ex);
            }	
    	} 
    }	   
}
