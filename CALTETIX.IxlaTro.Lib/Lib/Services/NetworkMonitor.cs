/*
 * Relays the system's network-availability changes to callbacks registered on one shared instance.
 * The system event is subscribed in the constructor and released in Dispose.
 */
using CALTETIX.IxlaTro.Lib.Helpers;
using System;
using System.Net.NetworkInformation;

namespace CALTETIX.IxlaTro.Lib.Services
{
    public class NetworkMonitor : IDisposable
    {
        public static NetworkMonitor Instance
        {
            get
            {
                return Singleton<NetworkMonitor>.Instance;
            }
        }

        private Action<bool> OnNetworkAvailabilityChanged;

        public bool IsAvailable
        {
            get
            {
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        /// <summary>
        /// Adds the callback and calls it with false right away when the network is currently down;
        /// when it is up, no initial call is made. Returns the same delegate for Unregister.
        /// </summary>
        public Action<bool> Register(Action<bool> action)
        {
            OnNetworkAvailabilityChanged += action;
            if (!IsAvailable)
            {
                action(false);
            }
            return action;
        }

        public void Unregister(Action<bool> action)
        {
            OnNetworkAvailabilityChanged -= action;
        }

        public NetworkMonitor()
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
        }

        private void OnNetworkChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            try
            {
                // Exceptions from a callback are swallowed and stop the rest of the invocation
                // list for that change.
                OnNetworkAvailabilityChanged?.Invoke(e.IsAvailable);
            }
            catch(Exception)
            {
            }
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -=  OnNetworkChanged;
        }
    }
}
