/*
 * Connects the phone's call state to headset providers in both directions. The static constructor
 * builds a Jabra and a Plantronics provider, subscribes to their button events, and starts a
 * background thread that rebuilds the shared device dictionary whenever the providers report a
 * different set of ids. HookDeviceChange picks the provider that owns a device id. The Call*
 * methods forward only to that provider, and button events are passed on only when the sender's ID
 * matches it. Dispose stops the polling loop and disposes every provider.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Interfaces;
using PrireRex.Amsip;
using TRACE = System.Diagnostics.Trace;


namespace PrireRex.Phone
{
    /// <summary>
    /// Picks among headset providers (Jabra, Plantronics) and forwards their call buttons only from
    /// the provider owning the selected device.
    /// </summary>
    public class AmsipHid
    {
        /// <summary>
        /// Set only by HookDeviceChange. It stays null until a device is hooked, or when no
        /// provider claims the id, and then every Call* method does nothing.
        /// </summary>
        private static IDeviceProvider _selectedProvider;
        /// <summary>
        /// Holds providers in construction order, Jabra then Plantronics. A provider whose
        /// constructor throws is never added, so the device poll and HookDeviceChange skip it.
        /// </summary>
        private static List<IDeviceProvider> _deviceProviderList;
        /// <summary>
        /// Maps each id to itself, plus the placeholder key with an empty value. HookDeviceList
        /// hands out this live instance while the polling thread clears and refills it.
        /// </summary>
        private static Dictionary<string, string> _deviceList;
        /// <summary>
        /// Set by Dispose and read only after each sleep, so the device loop finishes its current
        /// pass and sleep before it exits.
        /// </summary>
        private static bool _isEndThread;
        /// <summary>
        /// Kept apart from the provider list because Init, Disconnect and Dispose call its client
        /// connect and disconnect directly.
        /// </summary>
        private static JabraHandler jabraHandler;

        public enum CALL_TYPE
        {
            UNKNOWN,
            INCOMMING,
            OUTGOING,
            STARTED,
            ENDED,
        }

        public delegate void HidCallHandler();
        public delegate void HidDeviceChangeHandler();
        public delegate void HidCallMuteHandler(bool? value);

        /// <summary>
        /// These events are raised only for button presses from the selected provider. Presses on
        /// other headsets are ignored.
        /// </summary>
        public static event HidCallHandler OnCallAccept;
        public static event HidCallHandler OnCallHangup;
        public static event HidCallMuteHandler OnCallMute;
        public static event HidDeviceChangeHandler OnHidDeviceChanged;

        static AmsipHid()
        {
            _deviceProviderList = new List<IDeviceProvider>();
            _deviceList = new Dictionary<string, string>();

            // Each provider is built in its own try, so a failure in one still leaves the other
            // registered and polled.
            try
            {
                jabraHandler = new JabraHandler();
                jabraHandler.OnCallAccept += JabraHandler_OnCallAccept;
                jabraHandler.OnCallHangup += JabraHandler_OnCallHangup;
                jabraHandler.OnCallMute += JabraHandler_OnCallMute;
                _deviceProviderList.Add(jabraHandler);
            }
            catch (Exception ex)
            {
                ex.Log();
            }

            try
            {
                var plantronicsHandler = new PlantronicsHandler();
                plantronicsHandler.OnCallAccept += PlantronicsHandler_OnCallAccept;
                plantronicsHandler.OnCallHangup += PlantronicsHandler_OnCallHangup;
                plantronicsHandler.OnCallMute += PlantronicsHandler_OnCallMute;
                _deviceProviderList.Add(plantronicsHandler);
            }
            catch (Exception e)
            {
                e.Log();
            }
            // Polls every 500 ms for device changes until Dispose sets _isEndThread.
            ThreadUtils.StartBackgroundThread(deviceListThread, null, true);
        }


        public static void Init()
        {
            // Connecting is separate from construction. Disconnect undoes it without disposing the
            // providers or stopping the device thread.
            jabraHandler.ConnectClient();
        }


        public static void Disconnect()
        {
            jabraHandler.DisconnectClient();
        }

        public static void Dispose()
        {
            try
            {
                {
                    // Set first, so the device loop stops polling soon after the providers below
                    // are disposed.
                    _isEndThread = true;
                    // The Jabra client is disconnected before its provider's Dispose runs in the
                    // loop that follows.
                    jabraHandler.DisconnectClient();

                    foreach (var deviceProvider in _deviceProviderList)
                    {
                        deviceProvider.Dispose();
                        // Only the Jabra handlers are removed here, from every provider.
                        deviceProvider.OnCallAccept -= JabraHandler_OnCallAccept;
                        deviceProvider.OnCallHangup -= JabraHandler_OnCallHangup;
                        deviceProvider.OnCallMute -= JabraHandler_OnCallMute;
                    }
                }
            }
            catch (Exception e)
            {
                e.Log();
            }
        }

        public static Dictionary<string, string> HookDeviceList()
        {
            return _deviceList;
        }

        /// <summary>
        /// Each call-state method, here and below, forwards only to the selected provider. A
        /// provider exception is logged and not thrown to the caller.
        /// </summary>
        public static void CallIncomming()
        {
            try
            {
                if (_selectedProvider != null)
                {
                    _selectedProvider.CallIncomming();
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        public static void Callinitiate()
        {
            try
            {
                if (_selectedProvider != null)
                {
                    _selectedProvider.Callinitiate();
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        public static void CallStarted()
        {
            try
            {
                if (_selectedProvider != null)
                {
                    _selectedProvider.CallStarted();
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        public static void CallEnded()
        {
            try
            {
                if (_selectedProvider != null)
                {
                    _selectedProvider.CallEnded();
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// The value goes to the headset as given; a mute change from a device comes back through
        /// OnCallMute.
        /// </summary>
        public static void CallMute(bool value)
        {
            try
            {
                if (_selectedProvider != null)
                {
                    _selectedProvider.CallMute(value);
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        /// <summary>
        /// With no owning provider the selection stays null and call signals to headsets are
        /// dropped; if several claim the id the last one wins.
        /// </summary>
        public static void HookDeviceChange(string deviceId)
        {
            try
            {
                // Cleared before the search, so an id that no provider owns leaves no stale
                // provider selected.
                _selectedProvider = null;
                foreach (var deviceProvider in _deviceProviderList)
                {
                    if (deviceProvider.IsOwnDevice(deviceId))
                    {
                        // Called on every provider that claims the id, not only on the one that
                        // ends up selected.
                        deviceProvider.HookDeviceChange(deviceId);
                        _selectedProvider = deviceProvider;
                    }
                }
            }
            catch (Exception ex)
            {
                ex.Log();
            }
        }

        private static void deviceListThread()
        {
            do
            {
                try
                {
                    if (isDeviceChanged())
                    {
                        // Rebuilt from scratch, so ids a provider stops reporting disappear. For
                        // example, a cache of {empty_device, A, B} with only A still reported
                        // gives counts 2 and 3, so the dictionary becomes {empty_device, A}.
                        _deviceList.Clear();
                        // The placeholder "empty_device" is always the first entry; an id reported
                        // twice is listed once.
                        _deviceList.Add("empty_device", "");
                        foreach (var deviceProvider in _deviceProviderList)
                        {
                            foreach (var item in deviceProvider.HookDeviceList().Values)
                            {
                                // The indexer is used instead of Add, so the same id reported by
                                // two providers overwrites rather than throws.
                                _deviceList[item] = item;
                            }
                        }
                        // Raised on this background thread, not on the caller's thread.
                        if (OnHidDeviceChanged != null)
                            OnHidDeviceChanged();
                    }
                }
                catch (Exception e)
                {
                    e.Log();
                }

                // Sleeps even after an exception, so a failing provider is retried every 500 ms
                // instead of in a tight loop.
                System.Threading.Thread.Sleep(500);
            } while (!_isEndThread);
        }

        /// <summary>
        /// Changed when any reported id is missing from the cached list or the counts differ, the
        /// count including the placeholder.
        /// </summary>
        private static bool isDeviceChanged()
        {
            try
            {
                // Starts with the placeholder, so its count matches a cache that also holds it.
                // With no devices both counts are 1 and nothing changes.
                var deviceIdList = new List<string>();
                deviceIdList.Add("empty_device");
                foreach (var deviceProvider in _deviceProviderList)
                {
                    foreach (var deviceIdItem in deviceProvider.HookDeviceList().Values)
                    {
                        // A newly reported id returns at once, before the counts are compared.
                        if (!_deviceList.ContainsKey(deviceIdItem))
                            return true;
                        // Duplicates are counted once, matching the rebuild, so two providers
                        // reporting the same id do not count as a change.
                        if (!deviceIdList.Contains(deviceIdItem))
                            deviceIdList.Add(deviceIdItem);
                    }
                }

                // Catches removals, which the key check above cannot see, such as a cache of three
                // entries against two reported.
                if (deviceIdList.Count != _deviceList.Count)
                    return true;
            }
            catch (Exception e)
            {
                // After an exception the list is treated as unchanged, and the next pass checks
                // again.
                e.Log();
            }
            return false;
        }

        #region provider events
        private static void JabraHandler_OnCallMute(object sender, bool? value)
        {
            try
            {
                // The check uses the sender, so these Jabra-named handlers would also gate
                // correctly if wired to another provider. The nullable value is passed through
                // unchanged.
                var deviceProvider = sender as IDeviceProvider;
                // An event arriving while no device is selected dereferences a null
                // _selectedProvider; the catch logs it.
                if (deviceProvider == null || deviceProvider.ID != _selectedProvider.ID)
                    return;

                if (OnCallMute != null)
                    OnCallMute(value);
            }
            catch (Exception e)
            {
                e.Log();
            }
        }

        private static void JabraHandler_OnCallHangup(object sender)
        {
            try
            {
                var deviceProvider = sender as IDeviceProvider;
                // Hangups from a provider other than the selected one are dropped here.
                if (deviceProvider == null || deviceProvider.ID != _selectedProvider.ID)
                    return;

                if (OnCallHangup != null)
                    OnCallHangup();
            }
            catch (Exception e)
            {
                e.Log();
            }
        }

        private static void JabraHandler_OnCallAccept(object sender)
        {
            try
            {
                var deviceProvider = sender as IDeviceProvider;
                if (deviceProvider == null || deviceProvider.ID != _selectedProvider.ID)
                    return;

                if (OnCallAccept != null)
                    OnCallAccept();
            }
            catch (Exception e)
            {
                e.Log();
            }
        }

        private static void PlantronicsHandler_OnCallMute(object sender, bool? value)
        {
            try
            {
                var deviceProvider = sender as IDeviceProvider;
                // Same ID gate as the Jabra mute handler, with the exception logged.
                if (deviceProvider == null || deviceProvider.ID != _selectedProvider.ID)
                    return;

                if (OnCallMute != null)
                    OnCallMute(value);
            }
            catch (Exception e)
            {
                e.Log();
            }
        }

        private static void PlantronicsHandler_OnCallHangup(object sender)
        {
            try
            {
                var deviceProvider = sender as IDeviceProvider;
                if (deviceProvider == null || deviceProvider.ID != _selectedProvider.ID)
                    return;

                if (OnCallHangup != null)
                    OnCallHangup();
            }
            catch (Exception e)
            {
                e.Log();
            }
        }

        private static void PlantronicsHandler_OnCallAccept(object sender)
        {
            var deviceProvider = sender as IDeviceProvider;
            // Unlike the others this handler has no try block, so an exception here reaches the
            // provider that raised it.
            if (deviceProvider == null || deviceProvider.ID != _selectedProvider.ID)
                return;

            if (OnCallAccept != null)
                OnCallAccept();
        }        
        #endregion # provider events
    }
}
