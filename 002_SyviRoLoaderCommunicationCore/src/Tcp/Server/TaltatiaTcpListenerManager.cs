/*
 * Keeps one TaltatiaTcpListener per local endpoint and lets many contracts share it. StartListener
 * resolves the host and creates a listener for each IPv4 or IPv6 address not yet known. It then
 * registers the contract on that listener with a checked encryption level and records the listener
 * in the contract's ParentListeners. Two background threads started by the singleton's constructor
 * call OnAliveCheck on a snapshot of the listeners every 60 seconds and OnTestWorking every
 * second. Dispose disposes all listeners, marks the manager invalid and wakes both threads so they
 * exit.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Security;

namespace SyviRo.Loader.CommunicationCore.Tcp.Server
{
  /// <summary>
  /// Singleton manager for <see cref="TaltatiaTcpListener"/>.
  /// </summary>
  public sealed class TaltatiaTcpListenerManager : IDisposable
  {
    /// <summary>
    /// The single instance comes from the nested type's static initializer, and creating it starts
    /// both worker threads.
    /// </summary>
    private class Nested
    {
      [TaltatiaStaticConstantOK]
      internal static readonly TaltatiaTcpListenerManager instance = new TaltatiaTcpListenerManager();
    }
    public static TaltatiaTcpListenerManager Instance => Nested.instance;

    /// <summary>
    /// Both worker threads start as part of construction, so they run as soon as the instance
    /// exists.
    /// </summary>
    private TaltatiaTcpListenerManager()
    {
      new TaltatiaThread(aliveThreadBody, "TaltatiaTcpListenerManager AliveThread", false)
      {
        IsBackground = true,
        Priority = ThreadPriority.Lowest
      }.Start();
      new TaltatiaThread(testWorkingThreadBody, "TaltatiaTcpListenerManager WorkingTestThread", false)
      {
        IsBackground = true,
        Priority = ThreadPriority.Highest
      }.Start();
    }

    /// <summary>
    /// Keyed by endpoint id. Dispose sets it to null, and every method checks a local copy for null
    /// before locking it.
    /// </summary>
    [NonSerialized]
    private Dictionary<string, TaltatiaTcpListener> listeners = new Dictionary<string, TaltatiaTcpListener>();
    /// <summary>
    /// Set by Dispose to cut short the 60 s and 1 s waits of the worker threads.
    /// </summary>
    [NonSerialized]
    private ManualResetEvent invalidWaitHandle = new ManualResetEvent(false);
    /// <summary>
    /// Cleared by Dispose. The worker loops stop on it, and several public methods throw
    /// InvalidOperationException once it is false.
    /// </summary>
    [NonSerialized]
    private bool valid = true;

    [SecurityCritical]
    private void aliveThreadBody()
    {
      try
      {
        while (valid)
        {
          TaltatiaTcpListener[] array;
          // Copies the values under the lock and calls each listener outside it, so a slow alive
          // check does not hold the dictionary lock.
          var tmp = listeners;
          if (tmp == null)
            break;
          lock (tmp)
            array = tmp.Values.ToArray();
          foreach (var item in array)
          {
            // Invalidation or a null entry ends the thread.
            if (!valid || item == null)
              return;
            try
            {
              item.OnAliveCheck();
            } catch (Exception ex)
            {
              TaltatiaTcpShared.Fail("OnAliveCheck error:\r\n{0}", ex);
            }
          }
          // Waits 60000 ms between rounds unless Dispose sets the handle, after which every wait
          // returns at once.
          invalidWaitHandle.WaitOne(60000);
        }
      } catch (ThreadAbortException)
      {
        TaltatiaTcpShared.Fail("TaltatiaTcpListenerManager.aliveThreadBody ThreadAbort");
      } catch (AppDomainUnloadedException)
      {
        TaltatiaTcpShared.Fail("TaltatiaTcpListenerManager.aliveThreadBody AppDomainUnloaded");
      }
    }

    [SecurityCritical]
    private void testWorkingThreadBody()
    {
      while (valid)
      {
        TaltatiaTcpListener[] array;
        // Uses the same snapshot pattern at a one-second interval; an error in one listener is
        // logged and the rest are still tested.
        var tmp = listeners;
        if (tmp == null)
          break;
        lock (tmp)
          array = tmp.Values.ToArray();
        for (int i = 0; i < array.Length; i++)
        {
          if (!valid)
            return;
          try
          {
            TaltatiaTcpShared.Info("testWorkingThreadBody i={0} EndpointId={1}", i, array[i].EndpointId);
            array[i].OnTestWorking();
          } catch (Exception ex)
          {
            TaltatiaTcpShared.Fail("OnTestWorking error:\r\n{0}", ex);
          }
        }
        invalidWaitHandle.WaitOne(1000);
      }
    }

    /// <summary>
    /// Start listening from IP and port.
    /// </summary>
    /// <param name="conf">Communication configuration that is read from configuration file.</param>
    /// <param name="contract">Contract to register to listener.</param>
    public void StartListener(CommunicationConfiguration conf, TaltatiaTcpListenerContract contract)
    {
      // Host, port and encryption come from the configuration, which is also passed on to any new
      // listener.
      StartListener(conf.Host, conf.Port, contract, conf.Encryption, conf);
    }

    /// <summary>
    /// Start listening from serverNameOrIp and port.
    /// </summary>
    /// <param name="serverNameOrIp">Name or IP of the IP to start listening. If name is provided, the name will be resolved.</param>
    /// <param name="port">Port to start listening.</param>
    /// <param name="contract">Contract to register to listener.</param>
    /// <param name="encryptionLevel">Encryption that will be used.</param>
    public void StartListener(string serverNameOrIp, int port, TaltatiaTcpListenerContract contract, TaltatiaEncryptionLevel encryptionLevel)
    {
      StartListener(serverNameOrIp, port, contract, encryptionLevel, null);
    }

    /// <summary>
    /// Start listening from serverNameOrIp and port.
    /// </summary>
    /// <param name="serverNameOrIp">Name or IP of the IP to start listening. If name is provided, the name will be resolved.</param>
    /// <param name="port">Port to start listening.</param>
    /// <param name="contract">Contract to register to listener.</param>
    /// <param name="encryptionLevel">Encryption that will be used.</param>
    /// <param name="conf">Extra configuration data if not null.</param>
    public void StartListener(string serverNameOrIp, int port, TaltatiaTcpListenerContract contract, TaltatiaEncryptionLevel encryptionLevel, CommunicationConfiguration conf)
    {
      TaltatiaTcpShared.Info("StartListener serverNameOrIp={0} port={1} contract=[{2}] encryptionLevel={3}", serverNameOrIp, port, contract, encryptionLevel);
      IPHostEntry entry;
      IPAddress address;
      // An IP literal becomes the only address; a name may resolve to several addresses, and each
      // one gets its own listener.
      if (IPAddress.TryParse(serverNameOrIp, out address))
        entry = new IPHostEntry { AddressList = [address], HostName = Dns.GetHostName() };
      else
        entry = Dns.GetHostEntry(serverNameOrIp);
      foreach (var ip in entry.AddressList)
      {
        TaltatiaTcpShared.Info("StartListener address=[{0}] contract=[{1}]", ip, contract);
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
          // The endpoint id is the dictionary key, so a second contract on the same address and
          // port joins the existing listener.
          string endpointId;
          if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            endpointId = $"{ip}:{port}";
          else
            endpointId = $"[{ip}]:{port}";
          if (!valid)
            throw new InvalidOperationException("StartListener - TaltatiaTcpListenerManager is not valid");
          TaltatiaTcpListener listener;
          var tmp2 = listeners;
          // A disposed manager ends the loop without an error.
          if (tmp2 == null)
            break;
          lock (tmp2)
          {
            if (tmp2.TryGetValue(endpointId, out listener))
              TaltatiaTcpShared.Info("StartListener found endpointId=[{0}] contract=[{1}] listener=[{2}]", endpointId, contract, listener);
            else
            {
              TaltatiaTcpShared.Info("StartListener new endpointId=[{0}] contract=[{1}]", endpointId, contract);
              var ep = new IPEndPoint(ip, port);
              try
              {
                listener = new TaltatiaTcpListener(this, endpointId, ep, conf);
              } catch (Exception ex)
              {
                TaltatiaTcpShared.Fail("StartListener Failed for {0}:\r\n{1}", ep, ex);
                // Creation failures are logged and rethrown as ApplicationException naming the
                // endpoint; listeners already created for earlier addresses stay registered.
                throw new ApplicationException($"StartListener Failed for {ep}:\r\n{ex.Message}", ex);
              }
              tmp2.Add(endpointId, listener);
            }
            // An unknown encryption level is logged and replaced with SymmetricFast rather than
            // rejected.
            if (encryptionLevel != TaltatiaEncryptionLevel.Plain &&
              encryptionLevel != TaltatiaEncryptionLevel.GZip &&
              encryptionLevel != TaltatiaEncryptionLevel.SymmetricFast &&
              encryptionLevel != TaltatiaEncryptionLevel.Symmetric &&
              encryptionLevel != TaltatiaEncryptionLevel.Asymmetric)
            {
              TaltatiaTcpShared.Fail("StartListener Invalid encryptionLevel={0}", encryptionLevel);
              encryptionLevel = TaltatiaEncryptionLevel.SymmetricFast;
            }
            TaltatiaTcpShared.Info("StartListener RegisterContract endpointId={0} contract=[{1}] encryptionLevel={2}", endpointId, contract, encryptionLevel);
            listener.RegisterContract(contract, encryptionLevel);
          }
          // Each listener the contract joins is added to ParentListeners, which is created on
          // first use and locked on itself.
          if (contract.ParentListeners == null)
            contract.ParentListeners = [];
          var tmp = contract.ParentListeners;
          lock (tmp)
            contract.ParentListeners.Add(listener);
        }
      }
    }

    /// <summary>
    /// Stop contracts from listening.
    /// </summary>
    /// <param name="contract">Contract to stop.</param>
    public void StopContract(TaltatiaTcpListenerContract contract)
    {
      // Unregisters the contract from every listener and drops each one from ParentListeners; the
      // listeners themselves stay open.
      if (!valid)
        throw new InvalidOperationException("StopContract - TaltatiaTcpListenerManager is not valid");
      var tmp2 = listeners;
      if (tmp2 == null)
        return;
      lock (tmp2)
      {
        foreach (var item in tmp2.Values.ToArray())
        {
          item.UnRegisterContract(contract);
          if (contract.ParentListeners == null)
            contract.ParentListeners = [];
          lock (contract.ParentListeners)
            contract.ParentListeners.Remove(item);
        }
      }
    }

    public void OnListenerStopped(TaltatiaTcpListener listener)
    {
      // Removes the listener by its endpoint id and disposes it outside the dictionary lock; a
      // manager that is no longer valid throws instead.
      if (!valid)
        throw new InvalidOperationException("OnListenerStopped - TaltatiaTcpListenerManager is not valid");
      var tmp2 = listeners;
      if (tmp2 == null)
        return;
      lock (tmp2)
        tmp2.Remove(listener.EndpointId);
      listener.Dispose();
    }

    public void Dispose()
    {
      var tmp = listeners;
      if (tmp == null)
        return;
      lock (tmp)
      {
        foreach (var item in tmp.Values.ToArray())
          item.Dispose();
        tmp.Clear();
      }
      // After the listeners are disposed, the dictionary is nulled and valid cleared, then the
      // handle is set so both worker threads wake and end; a second Dispose returns at once.
      listeners = null;
      valid = false;
      invalidWaitHandle.Set();
    }

    public override string ToString()
    {
      var builder = new StringBuilder();
      builder.AppendFormat("ListenerManager");
      TaltatiaTcpListener[] array;
      var tmp = listeners;
      if (tmp == null)
        return "disposed";
      lock (tmp)
        array = tmp.Values.ToArray();
      // Each listener's text starts on a new line, and every one of its lines is indented with a
      // tab.
      for (int i = 0; i < array.Length; i++)
        builder.Append(("\r\n" + array[i]).Replace("\r\n", "\r\n\t"));
      return builder.ToString();
    }
  }
}
