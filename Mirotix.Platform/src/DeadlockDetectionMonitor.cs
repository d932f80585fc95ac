/*
 * Wraps Monitor locking with bookkeeping that spots lock-order inversions that can deadlock. Each
 * thread counts reentries per held lock. A shared graph records, for each lock, the locks later
 * taken while it was held, with the stack trace of the first such acquisition. When a thread takes
 * a lock while holding others, the graph is searched for the opposite order, and any hit is
 * written as stack-trace text files. Enter or TryEnter pairs with Exit on the same thread, and all
 * bookkeeping runs under s_SyncObj.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections;

namespace Mirotix.Platform
{
  internal class DeadlockDetectionMonitor
  {
    public static void Enter(object obj)
    {
      Monitor.Enter(obj);
      // Bookkeeping runs only once the monitor is held, so a thread still blocked records nothing.
      UpdateOnLock(obj);
    }

    public static void Exit(object obj)
    {
      Hashtable hashLocks;
      lock (s_SyncObj)
      {
        // Uses the table UpdateOnLock creates, so this thread must have entered through this class
        // first.
        hashLocks = (Hashtable)s_hashThreadsToLocks[Thread.CurrentThread];
        if (hashLocks.Contains(obj))
        {
          hashLocks[obj] = (int)hashLocks[obj] - 1;
          if ((int)hashLocks[obj] == 0)
          {
            // Removing the entry at zero makes the next acquisition count as new, so its order is
            // checked again.
            hashLocks.Remove(obj);
          }
        }
      }

      Monitor.Exit(obj);
    }

    public static bool TryEnter(object obj)
    {
      bool bRes = Monitor.TryEnter(obj);
      if (bRes)
      {
        UpdateOnLock(obj);
      }
      return (bRes);
    }

    public static bool TryEnter(object obj, int millisecondsTimeout)
    {
      bool bRes = Monitor.TryEnter(obj, millisecondsTimeout);
      if (bRes)
      {
        UpdateOnLock(obj);
      }
      return (bRes);
    }

    public static bool TryEnter(object obj, TimeSpan timeout)
    {
      bool bRes = Monitor.TryEnter(obj, timeout);
      if (bRes)
      {
        UpdateOnLock(obj);
      }
      return (bRes);
    }

    // --------------------------------------------------------------------

    private class RefComparer : IEqualityComparer
    {
      /// <summary>
      /// Keys match by reference, so distinct objects with overridden equality count as separate
      /// locks.
      /// </summary>
      public bool Equals(object x, object y)
      {
        return (object.ReferenceEquals(x, y));
      }

      public int GetHashCode(object obj)
      {
        return (obj.GetHashCode());
      }
    }

    // --------------------------------------------------------------------

    private static bool CheckAlreadyLockedBy(int level, object checkedo, object obj)
    {
      // Depth-first search along recorded orderings from obj for checkedo. A hit means checkedo
      // was once taken after obj, directly or through other locks. The stored trace of each edge
      // on that path is saved as the recursion unwinds.
      ArrayList array = (ArrayList)s_hashLocksToOrder[obj];
      if (array != null)
      {
        if (array.Contains(checkedo))
        {
          SaveStackTraceToFile(level.ToString() + "_", (StackTrace)(((Hashtable)s_hashLocksStack[obj])[checkedo]));
          return (true);
        }

        for (int i = 0; i < array.Count; i++)
        {
          if (CheckAlreadyLockedBy(level + 1, checkedo, array[i]))
          {
            SaveStackTraceToFile(level.ToString() + "_", (StackTrace)(((Hashtable)s_hashLocksStack[obj])[array[i]]));
            return (true);
          }
        }
      }

      return (false);
    }

    // --------------------------------------------------------------------

    private static void SaveStackTraceToFile(string fileName, StackTrace st)
    {
      // The file name is the level prefix plus the current tick count, and each frame is indented
      // two spaces deeper than the last.
      FileStream fs = new FileStream(fileName + DateTime.Now.Ticks.ToString() + ".txt", FileMode.Create, FileAccess.Write, FileShare.Read, 4096, false);
      StreamWriter sw = new StreamWriter(fs);

      string inset = "";
      for (int i = 0; i < st.FrameCount; i++)
      {
        StackFrame sf = st.GetFrame(i);
        sw.WriteLine();
        sw.WriteLine(inset + " Method: {0}", sf.GetMethod());
        sw.WriteLine(inset + " File: {0}", sf.GetFileName());
        sw.WriteLine(inset + " Line Number: {0}", sf.GetFileLineNumber());
        inset += "  ";
      }

      sw.Close();
      fs.Close();
    }

    // --------------------------------------------------------------------

    private static void UpdateOnLock(object obj)
    {
      lock (s_SyncObj)
      {
        if (!(s_hashThreadsToLocks.Contains(Thread.CurrentThread)))
          s_hashThreadsToLocks.Add(Thread.CurrentThread, new Hashtable());

        Hashtable hashLocks = (Hashtable)s_hashThreadsToLocks[Thread.CurrentThread];

        // Only a thread's first acquisition runs the order check; reentries just raise the count.
        if (!(hashLocks.Contains(obj)))
        {
          hashLocks.Add(obj, 1);

          if (!(s_hashLocksToOrder.Contains(obj)))
          {
            s_hashLocksToOrder.Add(obj, new ArrayList());
            s_hashLocksStack.Add(obj, new Hashtable());
          }

          foreach (object o in hashLocks.Keys)
          {
            if (!(object.ReferenceEquals(o, obj)))
            {
              int level = 0;
              // Thread A takes L1 then L2, which records L1 to L2. Thread B, holding L2, then
              // takes L1. The search finds L2 in L1's list, saves the stored trace with prefix 1_,
              // and then the current one with prefix 0_.
              if (CheckAlreadyLockedBy(level + 1, o, obj))
              {
                SaveStackTraceToFile(level.ToString() + "_", new StackTrace(true));

                // The loop stops at the first inversion, so orderings from the other held locks
                // are not recorded this time.
                break;
              }

              Hashtable hashInner = ((Hashtable)s_hashLocksStack[o]);

              if (!(hashInner.Contains(obj)))
              {
                ((ArrayList)s_hashLocksToOrder[o]).Add(obj);
                hashInner.Add(obj, new StackTrace(true));
              }
            }
          }
        }
        else
          hashLocks[obj] = (int)hashLocks[obj] + 1;
      }
    }

    private static Hashtable s_hashLocksStack = new Hashtable(256, new RefComparer());
    private static Hashtable s_hashLocksToOrder = new Hashtable(256, new RefComparer());
    private static Hashtable s_hashThreadsToLocks = new Hashtable(256, new RefComparer());

    private static object s_SyncObj = new object();
  }
}
