/*
 * Keeps a single process-wide table of printer connections so every caller naming the same
 * descriptor string shares one TcpConnection and one PxmlComm transceiver. CreatePxmlComm either
 * bumps the reference count of an existing entry or builds a new PxmlConnection, which opens the
 * socket and wraps it in a PxmlComm. ReleasePxmlComm lowers the count and, once it reaches zero,
 * disposes the connection and drops it from the table. Every read or change of the table happens
 * under _syncLockComm, so create, release and the count queries never interleave.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using SylaVex.Sdk.Comm;

namespace SylaVex.Sdk.Pxml
{
    internal sealed class PxmlCommController
    {
        private static readonly object _syncLockComm = new object();
        /// <summary>
        /// Keyed by the descriptor exactly as the caller passed it, not by the validated port
        /// string, so two spellings of the same printer get two separate connections.
        /// </summary>
        private static Dictionary<string, PxmlConnection> _activeComms = new Dictionary<string, PxmlConnection>();
        /// <summary>
        /// Volatile so the unlocked null check in Instance sees a fully constructed object
        /// published by another thread.
        /// </summary>
        private static volatile PxmlCommController _instance;
        private static readonly object _syncLockInstance = new object();

        // PxmlCommController is a singleton. Expend this to allow more control over initial connection state
        class PxmlConnection : IDisposable
        {
            private int _userCount = 0;
            private string _descriptor = "";
            private TcpConnection _ptrComm = null;
            private PxmlComm _xmlComm = null;
            private bool _disposed = false;

            public PxmlConnection(string commDescriptor)
            {
                // A new connection starts with one user, the caller of CreatePxmlComm that created
                // it.
                _userCount = 1;
                _descriptor = commDescriptor;

                // The validated result, not the raw descriptor, is what the socket is built from;
                // if validation or Open throws, the exception leaves CreatePxmlComm before the
                // Add, so no half-built entry is stored.
                string port = TcpConnection.DescriptorValidate(commDescriptor, TcpConnection.DescriptorPortType.PORT_PXML_CMD);
                _ptrComm = new TcpConnection(port);
                _ptrComm.Open();
                _xmlComm = new PxmlComm(_ptrComm);
            }

            public int AddUser()
            {
                _userCount += 1;
                return _userCount;
            }

            public int RemoveUser()
            {
                // The count never drops below zero, so extra releases return 0 and ReleasePxmlComm
                // still disposes.
                if (_userCount >= 1)
                {
                    _userCount -= 1;
                }

                return _userCount;
            }

            public int UserCount
            {
                get => _userCount;
            }

            public string Descriptor
            {
                get => _descriptor;
            }

            public TcpConnection PtrComm
            {
                get => _ptrComm;
            }

            public PxmlComm PxmlComm
            {
                get => _xmlComm;
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!_disposed)
                {
                    Debug.WriteLine($" ==> Disposing: {disposing} for {GetType().Name} to {Descriptor}");

                    // The PxmlComm is disposed first so its transceiver task is cancelled before
                    // the socket it polls is closed; a finalizer call with disposing false touches
                    // neither.
                    if (disposing)
                    {
                        _xmlComm?.Dispose();
                        _ptrComm?.Close();
                    }

                    _disposed = true;
                }
            }

            ~PxmlConnection()
            {
                Dispose(false);
            }
        }

        // Singleton
        private PxmlCommController() {}

        public static PxmlCommController Instance
        {
            get
            {
                // Double-checked locking: the fast path skips the lock once the instance exists,
                // and the second check inside the lock stops two racing threads from each creating
                // one.
                if (_instance != null)
                    return _instance;

                lock (_syncLockInstance)
                {
                    if (_instance == null)
                    {
                        _instance = new PxmlCommController();
                    }
                }

                return _instance;
            }
        }


        public PxmlComm CreatePxmlComm(string commDescriptor)
        {
            lock (_syncLockComm)
            { 
                if (_activeComms.ContainsKey(commDescriptor))
                {
                    _activeComms[commDescriptor].AddUser();
                }
                else
                {
                    PxmlConnection pxmlConnection = new PxmlConnection(commDescriptor);
                    _activeComms.Add(commDescriptor, pxmlConnection);
                }

                // Returns the same PxmlComm object to every caller of this descriptor, so each
                // must pair this call with one ReleasePxmlComm.
                return _activeComms[commDescriptor].PxmlComm;
            }
        }

        public void ReleasePxmlComm(string commDescriptor)
        {
            lock (_syncLockComm)
            {
                if (_activeComms.ContainsKey(commDescriptor))
                {
                    int remainingUsers = _activeComms[commDescriptor].RemoveUser();

                    // For example, two creates then one release leaves 1 user and the connection
                    // open; the second release reaches 0 and closes it.
                    if (remainingUsers <= 0)
                    {
                        _activeComms[commDescriptor].Dispose();

                        if (!_activeComms.Remove(commDescriptor))
                        {
                            Debug.Print("Could not remove '" + commDescriptor + "' in " +
                                        System.Reflection.MethodBase.GetCurrentMethod().ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// UserCount, ConnectionCount and Descriptors read the dictionary under _syncLockComm, as a
        /// create or a release changes it.
        /// </summary>
        public int UserCount(string commdDescriptor)
        {
            lock (_syncLockComm)
            {
                if (_activeComms.TryGetValue(commdDescriptor, out var commInfo))
                {
                    return (commInfo.UserCount);
                }
                else
                {
                    return 0;
                }
            }
        }

        public int ConnectionCount
        {
            get
            {
                lock (_syncLockComm)
                {
                    return _activeComms.Count;
                }
            }
        }

        public List<string> Descriptors()
        {
            lock (_syncLockComm)
            {
                // Copies the keys into a new list while the lock is held, so callers can enumerate
                // it after later creates or releases.
                List<string> descriptors = _activeComms.Keys.ToList();
                return descriptors;
            }
        }

    }
}
