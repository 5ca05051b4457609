/*
 * Finds a device over USB or Wi-Fi, opens it, starts its application session and registers it,
 * updating firmware, BOOT and configuration along the way. ConnectDevice uses a separate
 * DeviceCommunication to look for exactly one device index and builds an AlienDevice on it.
 * StartAOS moves an opened device from its BOOT or AOS session to a launched, initialised
 * application. RegisterDevice chains updates, configuration sync and server queries, and only at
 * the end stores the device as current. The update helpers wait for user clicks through the shared
 * long-operation helper and advance the shared progress bar by pre-incrementing ProgressBarValue,
 * while USB hub events rerun SearchForConnectedDevice.
 */
using Obnovel.PWG4.WS.Client.Enumerators;
using AlienCommonResources.Events;
using DeviceCommunication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Reflection;
using System.ComponentModel;
using WSPWG4CommonResources.Data;
using System.Data.SQLite;
using static DeviceCommunication.DeviceCommunication;
using System.Threading.Tasks;
using System.Management;

namespace AlienCommonResources.Devices
{
    ///<summary>Device manager class definition</summary>
    public class DeviceManager
    {
        #region Variables

        /// <summary>
        /// Cached answer to the BOOT-update ability query made by StressTest_UpdateBoot. Once it
        /// becomes true, later calls on the same manager instance skip the query and getAbil stays
        /// 0, so the update goes ahead without asking the server again. Nothing in this class sets
        /// it back to false.
        /// </summary>
        private bool abilBoot = false;
        private String pathLog = Path.Combine("Log", DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt");
        private List<USBDeviceInfo> usbDevices;
        #endregion

        #region Properties

        /// <summary>  
        /// Devices list: List of available devices
        /// </summary>
        public static List<AlienDevice> connectedDevices { get; private set; } = new List<AlienDevice>();

        /// <summary>
        /// The device that completed RegisterDevice. It is assigned only at the end of a fully
        /// successful registration, after the subscription query reaches the service, and
        /// UnregisterDevice clears it. A device that fails any registration step never becomes the
        /// current one.
        /// </summary>
        public AlienDevice device { get; private set; }
        #endregion

        #region Events
        #endregion

        #region Methods
        ///<summary>Terminates the current connection with the device</summary>
        public void Terminate()
        {
            // Terminate leaves the device property set; only UnregisterDevice clears it. The same
            // true argument is passed to AlienDevice.Terminate in both places.
            if (device != null)
            {
                device.Terminate(true);
            }
        }

        /// <summary>  
        /// Connects the device passed in the form: AlienDevice
        ///<param name="tempDevice">
        /// Alien device
        ///</param>  
        ///<returns>The ResultCode class</returns> 
        /// </summary>  
        public ResultCode ConnectDevice(CommunicationType commType, ref AlienDevice tempDevice)
        {
            // DeviceInitializeCommunication always overwrites resultCode before it is read, so the
            // null-forgiving start value is never returned. The returned code is that of the last
            // step that ran: initialisation, listing, connect, the USB disconnect, or
            // tempDevice.ConnectDevice when a device is present.
            ResultCode resultCode = null!;
            // This separate DeviceCommunication is used only to probe: it opens the link, lists
            // the device indexes and tests a connect. The same comm object is then handed to the
            // new AlienDevice, which opens its own session on it.
            DeviceCommunication.DeviceCommunication testDevCom = new DeviceCommunication.DeviceCommunication();
            ICommunication comm = null;

            // Wi-Fi always targets one fixed host. Any other CommunicationType value, not only
            // USB, falls through to USBCommunication.
            if (CommunicationType.WIFI == commType)
            {
                comm = new WIFICommunication("192.168.68.240");
            }
            else
            {
                comm = new USBCommunication();
            }

            resultCode = testDevCom.DeviceInitializeCommunication(comm);
            if (resultCode.ResultCodeIsCorrect())
            {
                List<uint> DevicesIdx = new List<uint>();

                // DevicesList fills the list it is given rather than returning one, so DevicesIdx
                // must exist before the call.
                resultCode = testDevCom.DevicesList(DevicesIdx, false);
                if (resultCode.ResultCodeIsCorrect())
                {
                    // Exactly one listed device is required. With zero indexes, or with two or
                    // more, nothing is connected and no message is shown. tempDevice keeps the
                    // caller's value and resultCode stays the successful DevicesList result.
                    if (DevicesIdx.Count == 1)
                    {
                        try
                        {
                            resultCode = testDevCom.DeviceConnect(DevicesIdx[0]);
                            if (resultCode.ResultCodeIsCorrect())
                            {
                                // DeviceLocID records the index of the device being connected.
                                // SearchForConnectedDevice later compares the listed indexes with
                                // it to decide whether the device that remains is still the
                                // current one.
                                AlienGlobals.DeviceLocID = DevicesIdx[0];
                                tempDevice = new AlienDevice(comm, DevicesIdx[0]);
                            }
                            else
                            {
                                MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_CONNECT_NO_CONNECT"), resultCode));
                            }
                        }
                        finally
                        {
                            // The probe connection is always closed over USB, even when
                            // DeviceConnect fails or throws, so the new AlienDevice can open its
                            // own session on the same index. Over Wi-Fi the probe connection is
                            // left open. The result of DeviceDisconnect is returned only when the
                            // connect succeeded, so a failed connect keeps its error.
                            if (commType == CommunicationType.USB)
                            {
                                ResultCode disconnectResult = testDevCom.DeviceDisconnect();
                                if (resultCode.ResultCodeIsCorrect())
                                    resultCode = disconnectResult;
                            }
                        }
                    }
                }
                else
                {
                    // This message appears only when DevicesList itself fails. A successful
                    // listing that finds no device shows nothing.
                    MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_CONNECT_DEVICE_NOT_FOUND"), resultCode));
                }
            }
            else
            {
                // An initialisation failure skips listing entirely. tempDevice keeps the caller's
                // value and is still checked below.
                MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_CONNECT_NO_INIT"), resultCode));
            }

            //Se sono arrivato ad un dispositivo allora provo a connetterlo
            if (tempDevice != null)
            {
                // tempDevice is tested as it stands. It is either the AlienDevice just built or
                // any non-null device the caller passed in when no new one was created. The
                // progress bar is created with value 0 and range 0 to 9, and StartAOS,
                // RegisterDevice and UpdateBOOT later advance it by pre-incrementing the shared
                // ProgressBarValue.
                int plVal = 0;
                int plMin = 0;
                int plMax = 9;
                AlienGlobals.connectDeviceEvent.CreateProgressBar(plVal, plMin, plMax);  //SERVE PER VISUALIZZARE LA BARRA PROGRESSIVA IN UNA PAGINA

                // tempDevice.ConnectDevice opens the device's own session. Its result replaces
                // every earlier code, so its success is returned even when the USB disconnect of
                // the probe had reported an error.
                resultCode = tempDevice.ConnectDevice();
                if (!resultCode.ResultCodeIsCorrect())
                {
                    MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_DEVICE_ERROR_CONNECTING"), resultCode));
                }
            }

            return resultCode;
        }

        /// <summary>  
        /// Starts the AOS application on the device
        /// </summary>  
        /// <param name="tempDevice">Alien device</param>  
        ///<returns>The ResultCode class</returns>  
        public ResultCode StartAOS(AlienDevice tempDevice)
        {
            // resultCode starts as ResultCode(0) and every device call reassigns it. After the
            // loop it therefore holds the code of the last call made, and that code decides both
            // the connecting message and whether InitializeDevice runs.
            ResultCode resultCode = new ResultCode(0);
            // The shared progress bar moves one step on entry. Two more steps follow, one after a
            // confirmed launch and one after a successful InitializeDevice.
            AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
            int tryNum = 1;
            bool launchedOk = false;
            bool aosRecovered = false;

            AlienGlobals.WriteLog("Entro in StartAOS");

            // The outer loop makes at most 3 attempts and stops early only when launchedOk is set.
            // Each attempt reads which sessions are present, BOOT and/or AOS, with their states.
            // If GetPresentWithStatus fails, the attempt is used up with no wait.
            do
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " getPresent: " + tryNum);

                // Each attempt reads a fresh map, so states from an earlier attempt never carry
                // into the next. The map can hold BOOT, AOS or both. When both are present, the
                // BOOT branch runs first and the AOS branch follows in the same attempt.
                Dictionary<Presents, PresentStates> presentsMap = new Dictionary<Presents, PresentStates>();
                AlienGlobals.WriteLog("Tentativo: " + tryNum);
                resultCode = tempDevice.GetPresentWithStatus(ref presentsMap);
                AlienGlobals.WriteLog("GetPresentWithStatus con resultCode: " + resultCode);

                if (resultCode.ResultCodeIsCorrect())
                {
                    if (presentsMap.ContainsKey(Presents.BOOT))
                    {
                        AlienGlobals.WriteLog("Device in BOOT");
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " boot");

                        // The BOOT serial number is read before the memory check. Its result is
                        // looked at only when DeviceCheckMemory fails. SerialNumberBoot also tags
                        // the recovery log messages sent below.
                        ResultCode resultSN = tempDevice.GetDeviceSerialNumberBoot();

                        resultCode = tempDevice.DeviceCheckMemory();
                        if (!resultCode.ResultCodeIsCorrect())
                        {
                            if (!resultSN.ResultCodeIsCorrect())
                            {
                                // The suite message is sent only when both the memory check and
                                // the serial read failed. A memory failure on its own goes
                                // straight to recovery without it.
                                AlienGlobals.SendSuiteMessage($"Errore DeviceCheckMemory (resultCode {resultCode}) - Errore GetDeviceSerialNumberBoot: (resultCode {resultSN})");
                            }

                            // RecoveryAOS is async, and .Result blocks this thread until its user
                            // prompts, download and install finish. It is called with
                            // skipPowerCheck false and the AOS package.
                            resultCode = RecoveryAOS(tempDevice, false, "AOS").Result;
                            if (!resultCode.ResultCodeIsCorrect())
                            {
                                AlienGlobals.SendSuiteMessageWithObject("WS_LOG", $"Errore RecoveryAOS (DeviceCheckMemory) (resultCode {resultCode})", AlienGlobals.GetCleanSerialNumber(tempDevice.SerialNumberBoot));
                            }
                            else
                            {
                                // A successful recovery skips ChangeSession below, because
                                // RecoveryAOS already reinitialised the device. The flag is never
                                // reset, so it also skips ChangeSession on later attempts.
                                aosRecovered = true;
                            }
                        }

                        if (!aosRecovered)
                        {
                            resultCode = tempDevice.ChangeSession(OSType.LAUNCH_APP);
                            AlienGlobals.WriteLog("ChangeSession (1) con resultCode: " + resultCode);
                            // Only a ChangeSession failure whose m_number is 28731 triggers
                            // RecoveryAOS. Any other failure stays in resultCode, and the attempt
                            // moves on to the AOS check.
                            if (!resultCode.ResultCodeIsCorrect() && resultCode.m_number == 28731)
                            {
                                resultCode = RecoveryAOS(tempDevice, false, "AOS").Result;
                                if (!resultCode.ResultCodeIsCorrect())
                                {
                                    AlienGlobals.SendSuiteMessageWithObject("WS_LOG", $"Errore RecoveryAOS (ChangeSession) (resultCode {resultCode})", AlienGlobals.GetCleanSerialNumber(tempDevice.SerialNumberBoot));
                                }
                            }
                        }
                    }

                    // The state stored for Presents.AOS picks the branch. NEED_RESET resets and
                    // relaunches without marking success. NEED_BACK_MAIN_MENU exits boot mode and
                    // marks success. Any other state polls ReadyToReceive.
                    if (presentsMap.ContainsKey(Presents.AOS))
                    {
                        AlienGlobals.WriteLog("Device in AOS");
                        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " aos");
                        PresentStates presentState = 0;
                        // The key was just found, so TryGetValue always overwrites presentState.
                        // The 0 start value only satisfies definite assignment.
                        presentsMap.TryGetValue(Presents.AOS, out presentState);
                        AlienGlobals.WriteLog("Stato AOS: " + presentState);

                        if (presentState == PresentStates.NEED_RESET)
                        {
                            AlienGlobals.WriteLog("Sono in NEED_RESET");
                            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " reset");

                            // The reset result is discarded. The 1 s pause gives the device time
                            // to come back before ChangeSession. launchedOk stays false, so the
                            // next outer attempt must confirm that AOS is ready.
                            resultCode = tempDevice.DeviceReset();
                            System.Threading.Thread.Sleep(1000);
                            resultCode = tempDevice.ChangeSession(OSType.LAUNCH_APP);
                            AlienGlobals.WriteLog("ChangeSession (2) con resultCode: " + resultCode);
                        }
                        else if (presentState == PresentStates.NEED_BACK_MAIN_MENU)
                        {
                            AlienGlobals.WriteLog("Sono in NEED_BACK_MAIN_MENU");
                            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " backMainMenu");

                            // launchedOk is set whatever ExitBootMode returns. A failure is still
                            // caught by the resultCode check after the loop.
                            resultCode = tempDevice.ExitBootMode();
                            launchedOk = true;
                            AlienGlobals.WriteLog("ExitBootMode con resultCode: " + resultCode);
                        }
                        else
                        {
                            AlienGlobals.WriteLog("Stato E");
                            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " else");
                            // retryIsReady counts ReadyToReceive calls, starting from 1. There is
                            // no 500 ms pause before the first call, so a device that is already
                            // ready answers at once. Worked case: eight failures give eight calls
                            // and seven pauses, 3.5 s in all. retryIsReady then reaches 9, and the
                            // loop stops with the last failing code, using up this outer attempt.
                            int retryIsReady = 1;

                            do
                            {
                                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " ready: " + retryIsReady);
                                if (retryIsReady > 1)
                                {
                                    System.Threading.Thread.Sleep(500);
                                }

                                AlienGlobals.WriteLog("retryIsReady: " + retryIsReady);
                                resultCode = tempDevice.ReadyToReceive();
                                AlienGlobals.WriteLog("ReadyToReceive con resultCode: " + resultCode);
                                if (resultCode.ResultCodeIsCorrect())
                                {
                                    launchedOk = true;
                                }
                                else
                                {
                                    retryIsReady++;
                                }
                            }
                            while (resultCode.ResultCodeIsCorrect() == false && retryIsReady <= 8);
                        }
                    }
                }
                // tryNum goes up whatever happened, including a failed GetPresentWithStatus.
                // Worked case: attempt 1 finds AOS in NEED_RESET and relaunches. Attempt 2 finds
                // AOS ready, ReadyToReceive succeeds, and launchedOk ends the loop with tryNum at
                // 3. If no attempt sets launchedOk, the loop ends once tryNum passes 3.
                tryNum = tryNum + 1;
            }
            while (launchedOk == false && tryNum <= 3);

            // When the last code failed, the user sees this connecting error and then, because the
            // check below also fails, the launching-app error as well.
            if (!resultCode.ResultCodeIsCorrect())
            {
                MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_DEVICE_ERROR_CONNECTING"), resultCode));
            }

            // InitializeDevice runs only when the launch was confirmed and the last call
            // succeeded. Its failure gets its own message and is still returned to the caller.
            if (resultCode.ResultCodeIsCorrect() && launchedOk)
            {
                AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                resultCode = tempDevice.InitializeDevice();
                if (resultCode.ResultCodeIsCorrect())
                {
                    AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                }
                else
                {
                    MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_DEVICE_NOT_INITIALIZED"), resultCode));
                }
            }
            else
            {
                MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_DEVICE_ERROR_LAUNCHING_APP"), resultCode));
            }

            return resultCode;

        }

        /// <summary>  
        /// Searches for a device connected to the PC
        ///</summary>  
        public void SearchForConnectedDevice(CommunicationType commType)
        {
            // A new DeviceCommunication is made on every call, so no probe connection is kept
            // between USB events. The method never connects a device itself. It only raises
            // Connect or Disconnect on connectDeviceEvent and keeps AlienGlobals.ConnectDevicesNum
            // in step with the listed count.
            DeviceCommunication.DeviceCommunication testDevCom = new DeviceCommunication.DeviceCommunication();
            ICommunication comm = null;

            if (CommunicationType.WIFI == commType)
            {
                comm = new WIFICommunication("192.168.68.240");
            }
            else
            {
                comm = new USBCommunication();
            }

            ResultCode resultCode = testDevCom.DeviceInitializeCommunication(comm);

            // If DeviceInitializeCommunication fails, nothing is raised and ConnectDevicesNum is
            // left unchanged. A DevicesList failure is handled differently and raises Disconnect.
            if (resultCode.ResultCodeIsCorrect())
            {
                List<uint> DevicesIdx = new List<uint>();

                resultCode = testDevCom.DevicesList(DevicesIdx, false);

                if (resultCode.ResultCodeIsCorrect())
                {
                    //effettua connessione dispositivo
                    if (DevicesIdx.Count == 0)
                    {
                        AlienGlobals.connectDeviceEvent.Disconnect();
                    }
                    else if (DevicesIdx.Count == 1)
                    {
                        // ConnectDevicesNum holds the count seen by the previous search. Going
                        // from 0 or 1 to one device raises Connect. This also happens on each
                        // repeated search while a single device stays attached, for example after
                        // an unrelated hub event.
                        if (AlienGlobals.ConnectDevicesNum <= 1)
                        {
                            AlienGlobals.ConnectDevicesNum = DevicesIdx.Count;
                            AlienGlobals.connectDeviceEvent.Connect();
                        }
                        else
                        {
                            // Going from several devices to one: if the remaining device is the
                            // one at DeviceLocID, nothing is done. Otherwise the first registered
                            // device is dropped and the pages are reset before reconnecting.
                            AlienGlobals.ConnectDevicesNum = DevicesIdx.Count;
                            bool currentDeviceListed = false;
                            // Worked case: two devices at indexes 3 and 5 were attached, with
                            // DeviceLocID 3. If the device at 5 is removed, the list holds only 3,
                            // a match is found and nothing is raised. If 3 is removed instead, the
                            // list holds 5, no match is found and the reconnect path below runs.
                            for (int i = 0; i < DevicesIdx.Count; i++)
                            {
                                if (DevicesIdx[i] == AlienGlobals.DeviceLocID)
                                {
                                    currentDeviceListed = true;
                                }
                            }

                            if (!currentDeviceListed)
                            {
                                // Only index 0 of the static list is dropped, and only when the
                                // list is non-empty. UnregisterDevice also terminates that device
                                // and clears both this manager's device and
                                // AlienGlobals.DeviceManager.device.
                                if (connectedDevices.Count > 0)
                                {
                                    UnregisterDevice(connectedDevices[0]);
                                    connectedDevices.RemoveAt(0);
                                }

                                //reset connected pages
                                AlienGlobals.connectDeviceEvent.UpdateConnectedPages();
                                AlienGlobals.connectDeviceEvent.Connect();
                            }
                        }
                    }
                    else
                    {
                        // With two or more devices only the count is stored. No Connect or
                        // Disconnect is raised, so the current connection stays as it is until the
                        // count drops back to one.
                        AlienGlobals.ConnectDevicesNum = DevicesIdx.Count;
                    }
                }
                else
                {
                    // A failed DevicesList call is treated the same as finding no device.
                    AlienGlobals.connectDeviceEvent.Disconnect();
                }
            }
        }

        /// <summary>  
        /// Gets the activation state from the server
        /// </summary>  
        /// <param name="tempDevice">Alien device</param>  
        public AlienGlobals.DeviceActivationStates CheckState(AlienDevice tempDevice)
        {
            // If the call returns 0 without writing deviceState, the default NOT_REG_NOT_ACT is
            // what gets cast and returned.
            Obnovel.PWG4.WS.Client.Enumerators.DeviceActivationStates deviceState = Obnovel.PWG4.WS.Client.Enumerators.DeviceActivationStates.NOT_REG_NOT_ACT;
            int test = tempDevice.GetDeviceActivationStatus(ref deviceState);

            // Only a return of 0 keeps the server's state; any other value, positive or negative,
            // is reported as NO_INTERNET. The cast converts by underlying numeric value, so each
            // state in the two enums must keep the same number.
            if (test == 0)
            {
                return (AlienGlobals.DeviceActivationStates)deviceState;
            }
            else
            {
                return AlienGlobals.DeviceActivationStates.NO_INTERNET;
            }
        }

        /// <summary>  
        /// Gets ability from the server
        /// </summary>  
        /// <param name="tempDevice">Alien device</param>  
        public void SetCanRecod(AlienDevice tempDevice)
        {
            // The returned value is discarded. Any effect of GetDeviceCanRecod remains on the
            // device object.
            tempDevice.GetDeviceCanRecod();
        }

        /// <summary>  
        /// Gets the device MAC addresses
        /// </summary>  
        /// <param name="tempDevice">Alien device</param>  
        public void SetDeviceMacs(AlienDevice tempDevice)
        {
            string macs = string.Empty;
            // GetMACs fills macs by reference, but the string is local. Only the call's effect on
            // the device object remains after return.
            tempDevice.GetMACs(ref macs);
        }

        /// <summary>  
        /// Check the Internet connection status "Offline" / "Online" (using the ping command)
        ///<returns>TRUE if there internet connection exists, FALSE if not</returns> 
        /// </summary>  
        public bool CheckConnectionStatus()
        {
            // Delegates to AlienGlobals.CheckConnectionStatus with a fixed public host as the
            // target.
            return AlienGlobals.CheckConnectionStatus("8.8.8.8");
        }

        /// <summary>  
        /// Get the registration status for SSO
        /// </summary>  
        /// <param name="tempDevice">Alien device</param>  
        public int GetSSORegistrationToken(AlienDevice tempDevice)
        {
            Obnovel.PWG4.WS.Client.Models.SSORegistrationResponse outSsoRegistrationResponse = null;
            // The code from the call is returned even when no response arrives. A new
            // SSODeviceRegistration object replaces the global one only when a response is
            // present. Otherwise any earlier registration stays in place.
            int code = tempDevice.GetSSORegistrationToken(ref outSsoRegistrationResponse);

            if (outSsoRegistrationResponse != null)
            {
                AlienGlobals.SSODeviceRegistration = new AlienGlobals.SSORegistration();
                AlienGlobals.SSODeviceRegistration.IsRegistered = outSsoRegistrationResponse.IsRegistered;
                AlienGlobals.SSODeviceRegistration.Token = outSsoRegistrationResponse.Token;
            }

            return code;
        }

        /// <summary>
        /// Terminates the given device and clears both this manager's device and the one held by
        /// AlienGlobals.DeviceManager, even when i_device is not the current device. A null
        /// argument does nothing. Removing the device from connectedDevices is left to the caller,
        /// as SearchForConnectedDevice does.
        /// </summary>
        public void UnregisterDevice(AlienDevice i_device)
        {
            if (i_device != null)
            {
                i_device.Terminate(true);
                device = null;
                AlienGlobals.DeviceManager.device = null;
            }
        }

        /// <summary>  
        /// Initializes the device passed in the form: AlienDevice
        /// </summary>  
        /// <param name="i_device">Alien device</param>  
        ///<returns>The ResultCode class</returns>  
        public ResultCode RegisterDevice(AlienDevice i_device)
        {
            // Registration is a strict chain. Firmware and BOOT updates come first, then saving
            // version and resistor config, configuration sync, CheckCFG, GetDeviceInfo, GetABL and
            // the subscription query. Each step runs only if the one before it succeeded, and the
            // first failing code is shown in a message and returned. Only a full success stores
            // i_device as the current device.
            ResultCode resultCode = new ResultCode(0);

            // An extra pass runs first when CheckBOOTVersionBeforeSendingCommand(110, false)
            // returns false. If CheckFMWVersionBeforeSendingCommand(149) also returns false, the
            // AOSBOOT package is installed, and then UpdateBOOT runs. Worked case: with both
            // checks false the order is UpdateFMW(AOSBOOT), UpdateBOOT, then the normal UpdateFMW
            // and UpdateBOOT below, so UpdateBOOT is entered twice.
            if (!i_device.CheckBOOTVersionBeforeSendingCommand(110, false))
            {
                if (!i_device.CheckFMWVersionBeforeSendingCommand(149))
                {
                    // .Result blocks until the async update, including its button waits,
                    // completes. A failure returns at once with the firmware error message.
                    resultCode = UpdateFMW(i_device, false, "AOSBOOT", false).Result;
                    if (!resultCode.ResultCodeIsCorrect())
                    {
                        MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_FW"), resultCode));
                        return resultCode;
                    }
                }

                resultCode = UpdateBOOT(i_device, false).Result;
                if (!resultCode.ResultCodeIsCorrect())
                {
                    MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_FW"), resultCode));
                    return resultCode;
                }
            }

            // The three-argument overload installs the AOS package and then the AOSFiles package.
            // UpdateBOOT follows only if that succeeds. Both calls pass skipPowerCheck false, so
            // the user is asked to confirm power.
            resultCode = UpdateFMW(i_device, false, false).Result;
            if (resultCode.ResultCodeIsCorrect())
            {
                resultCode = UpdateBOOT(i_device, false).Result;
                if (resultCode.ResultCodeIsCorrect())
                {
                    // The version and resistor config are saved only once both updates have
                    // succeeded. Their return values are not checked.
                    i_device.SaveVersion();
                    i_device.SaveResistorConfig();
                    AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);

                    // A configuration found on the server is written to the device and then
                    // removed from the server once the write succeeds. If writing fails, only a
                    // message is shown and the flow goes on to CheckCFG.
                    byte[]? i_data = null;
                    // The signature and OTP are read before DownloadCFG, and their results are not
                    // checked here.
                    i_device.GetDeviceSignature(false);
                    i_device.GetDeviceOTP();

                    // The write happens only when DownloadCFG returns 0 and delivers data. When
                    // the server has no configuration, the flow goes straight to CheckCFG with no
                    // message.
                    if (i_device.DownloadCFG(ref i_data) == 0 && i_data != null)
                    {
                        AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                        resultCode = i_device.WriteCFG(i_data);
                        if (resultCode.ResultCodeIsCorrect())
                        {
                            i_device.RemoveCFG();
                        }
                        else
                        {
                            MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_CFG_NOT_IMPORTED"), resultCode));
                        }
                    }

                    AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                    // CheckCFG runs whether or not a configuration was imported. Its failure is
                    // shown with the text built by GetMessageFromResultCode rather than a
                    // translation key.
                    resultCode = i_device.CheckCFG();

                    if (resultCode.ResultCodeIsCorrect())
                    {
                        AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                        resultCode = i_device.GetDeviceInfo();

                        if (resultCode.ResultCodeIsCorrect())
                        {
                            AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                            resultCode = i_device.GetABL();

                            if (resultCode.ResultCodeIsCorrect())
                            {
                                // subscriptionResult stays null if the call does not fill it. For
                                // any code other than SERVICE_UNREACHABLE, that null is then
                                // stored on the device.
                                SubscriptionResult? subscriptionResult = null;
                                // Lost internet: the device is not stored as the current
                                // device, and SERVICE_UNREACHABLE is returned, so registration
                                // fails.
                                if (i_device.GetDeviceSubscription(ref subscriptionResult) == AlienDevice.SERVICE_UNREACHABLE)
                                {
                                    resultCode = new ResultCode(AlienDevice.SERVICE_UNREACHABLE);
                                    MessageBox.Show(AlienGlobals.GetTranslation("IDS_INTERNET_EXIT_ERROR"));
                                }
                                else
                                {
                                    i_device.Subscription = subscriptionResult;
                                    // The Major, Minor and Build parts of the entry assembly's
                                    // version are sent, and Revision is left out. The
                                    // null-forgiving operators assume the process has an entry
                                    // assembly that carries a version.
                                    Version? version = Assembly.GetEntryAssembly()!.GetName().Version;
                                    i_device.SetSWVersion(version!.Major, version.Minor, version.Build);
                                    // From here on the device is the current one. OnRegistration
                                    // runs on it, the pending device logs are exported and sent,
                                    // and temperature reading is switched on.
                                    device = i_device;
                                    device.OnRegistration();
                                    AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);

                                    List<string> logsList = new List<string>();
                                    // Logs are sent only when GetLogs succeeds. Each listed file
                                    // name is exported with false and the results are ignored, so
                                    // a failed upload does not change resultCode.
                                    if (device.GetLogs(logsList).ResultCodeIsCorrect())
                                    {
                                        foreach (string fileName in logsList)
                                        {
                                            device.ExportCompressAndSendLogFile(fileName, false);
                                        }
                                    }

                                    device.HasToGetTemperature(true);
                                }
                            }
                            else
                            {
                                MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_DEVICE_ABL"), resultCode));
                            }
                        }
                        else
                        {
                            MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_DEVICE_INFO"), resultCode));
                        }
                    }
                    else
                    {
                        MessageBox.Show(AlienGlobals.GetMessageFromResultCode(resultCode));
                    }
                }
                else
                {
                    MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_FW"), resultCode));
                }
            }
            else
            {
                MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_FW"), resultCode));
            }

            return resultCode;
        }

        /// <summary>  
        /// Gets the device CFG file
        /// </summary>  
        /// <param name="i_device">Alien device</param>  
        /// <returns>The ResultCode class</returns> 
        public ResultCode GetDeviceCFG(AlienDevice? i_device)
        {
            // A null device returns ResultCode(0) with nothing done. Unlike RegisterDevice, this
            // method does not read the OTP before the download and does not advance the progress
            // bar.
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                byte[]? i_data = null;
                i_device.GetDeviceSignature(false);

                // As in RegisterDevice, the server copy is removed only after a successful write,
                // so a failed import can be retried.
                if ((i_device.DownloadCFG(ref i_data) == 0) && (i_data != null))
                {
                    resultCode = i_device.WriteCFG(i_data);
                    if (resultCode.ResultCodeIsCorrect())
                    {
                        i_device.RemoveCFG();
                    }
                    else
                    {
                        MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_CFG_NOT_IMPORTED"), resultCode));
                    }
                }

                // Check the last saved CFG against the server's
                resultCode = i_device.CheckCFG();
                // Get ABL file from the device; its result is returned when the CFG check passed
                ResultCode ablResult = i_device.GetABL();
                if (resultCode.ResultCodeIsCorrect())
                    resultCode = ablResult;
            }
            return resultCode;
        }

        /// <summary>  
        /// Update the BOOT of the device
        /// </summary>  
        /// <param name="i_device">Alien device</param>  
        /// <returns>ResultCode - Update BOOT result</returns>
        private async Task<ResultCode> UpdateBOOT(AlienDevice i_device, bool skipPowerCheck)
        {
            // Each unmet gate returns the initial ResultCode(0) with nothing shown: a failing
            // CheckFMWVersionBeforeSendingCommand(146), a non-zero GetAbilUpdateBOOT, or an
            // ability of false.
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                if (i_device.CheckFMWVersionBeforeSendingCommand(146))
                {
                    bool updateAbility = false;
                    if (i_device.GetAbilUpdateBOOT(i_device.SerialNumber, i_device.BOOTVersionForUpdates, ref updateAbility) == 0)
                    {
                        if (updateAbility)
                        {
                            // The user must click through a USB notice before anything is checked.
                            // WaitButtonClicked runs through Task.Run and is awaited, so the
                            // method resumes only after the click.
                            AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_DEVICE_OFFICIAL_USB_MESSAGE"));
                            await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                            AlienGlobals.longOperationHelper.Close();

                            // isPowered starts as skipPowerCheck, so true skips the prompts.
                            // Otherwise the user is asked up to three times, and the loop ends
                            // early only when CheckPowerSupply succeeds and reports power. Worked
                            // case: unpowered, unpowered, then powered ends after the third check
                            // with isPowered true. Three unpowered answers leave it false, and the
                            // no-power notice is shown.
                            bool isPowered = skipPowerCheck;
                            if (!isPowered)
                            {
                                int retry = 0;
                                do
                                {
                                    AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_DEVICE_POWER_MESSAGE"));
                                    await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                    AlienGlobals.longOperationHelper.Close();

                                    resultCode = i_device.CheckPowerSupply(ref isPowered);
                                    retry++;

                                    if (resultCode.ResultCodeIsCorrect())
                                    {
                                        if (isPowered)
                                        {
                                            break;
                                        }
                                    }
                                }
                                while (retry < 3);
                            }

                            if (isPowered)
                            {
                                // The BOOT update is attempted only below 80 as read by
                                // GetTemperature. The read's own result is not checked, so a
                                // failed read leaves 0 and passes. At 80 or above, only a suite
                                // message is sent and no update runs.
                                float temperature = 0;
                                i_device.GetTemperature(ref temperature);
                                if (temperature < 80f)
                                {
                                    byte[]? i_data = null;
                                    i_device.GetDeviceSignature(false);
                                    i_device.GetDeviceOTP();

                                    if ((i_device.DownloadCFG(ref i_data) == 0) && (i_data != null))
                                    {
                                        AlienGlobals.connectDeviceEvent.UpdateProgressBar(++AlienGlobals.connectDeviceEvent.ProgressBarValue);
                                        resultCode = i_device.WriteCFG(i_data);
                                        i_device.RemoveCFG();

                                        if (!resultCode.ResultCodeIsCorrect())
                                        {
                                            MessageBox.Show(string.Format(AlienGlobals.GetTranslation("IDS_CFG_NOT_IMPORTED"), resultCode));
                                        }
                                    }

                                    // The 3500 protocol is downloaded, the device is put in
                                    // VERIFY_PROGRAM mode, and the protocol is imported under the
                                    // name ComposePrtName(3500) builds, then started. Each step
                                    // runs only if the one before it succeeded. A failure shows
                                    // the BOOT error with 0 as its detail and waits for a click.
                                    byte[]? cfgPrt = null;
                                    if (i_device.DownloadPRT("3500", ref cfgPrt) == 0)
                                    {
                                        resultCode = i_device.SetOperationMode(DeviceCommunication.OperationMode.VERIFY_PROGRAM);
                                        if (resultCode.ResultCodeIsCorrect())
                                        {
                                            resultCode = i_device.ImportProtocol(cfgPrt, AlienGlobals.ComposePrtName(3500));
                                            if (resultCode.ResultCodeIsCorrect())
                                            {
                                                resultCode = i_device.StartProtocol(3500, false);
                                                if (resultCode.ResultCodeIsCorrect())
                                                {
                                                    AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_TEXT", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_IN_PROGRESS"));
                                                    AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_BOOT"));
                                                    // After SetCommand(1280u, 32, 0) the current thread
                                                    // sleeps 20 s. GetStatus is then polled for up to 20
                                                    // more seconds, measured from the end of the sleep,
                                                    // so the whole wait can reach about 40 s.
                                                    resultCode = i_device.SetCommand(1280u, 32, 0);
                                                    System.Threading.Thread.Sleep(20000);
                                                    DateTime timeout = DateTime.Now.Add(new TimeSpan(0, 0, 0, 20));
                                                    string updateRes = string.Empty;
                                                    bool statusFailed = false;
                                                    // Polling stops when CurrentStatus.Type is 1024.
                                                    // Type 2304 with Param1 8199 exports the update log,
                                                    // and polling goes on. Type 2304 with any other
                                                    // Param1, or passing the timeout, ends the wait as
                                                    // failed. CurrentStatus is a static member of
                                                    // DeviceCommunication, shared by every user of that
                                                    // class.
                                                    do
                                                    {
                                                        if (DateTime.Compare(DateTime.Now, timeout) > 0)
                                                        {
                                                            updateRes = string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), "ND");
                                                            AlienGlobals.SendSuiteMessage($"Errore UpdateBOOT from PROTOCOL, SN: {i_device.SerialNumber}, TIMEOUT GET STATUS");
                                                            statusFailed = true;
                                                            break;
                                                        }

                                                        resultCode = i_device.GetStatus(ref DeviceCommunication.DeviceCommunication.CurrentStatus);
                                                        if (DeviceCommunication.DeviceCommunication.CurrentStatus.Type == 2304)
                                                        {
                                                            if (DeviceCommunication.DeviceCommunication.CurrentStatus.Param1 == 8199)
                                                            {
                                                                ExportLogUpdateBOOT(i_device);
                                                            }
                                                            else
                                                            {
                                                                AlienGlobals.SendSuiteMessage($"Errore UpdateBOOT from PROTOCOL, SN: {i_device.SerialNumber}, EXPORTFILE Param1 = {DeviceCommunication.DeviceCommunication.CurrentStatus.Param1}");
                                                                statusFailed = true;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    while (DeviceCommunication.DeviceCommunication.CurrentStatus.Type != 1024);

                                                    if (!statusFailed)
                                                    {
                                                        string commandDescription = string.Empty;
                                                        string dpValue = string.Empty;
                                                        string[] dpDescription = new String[2];
                                                        string errorCode = string.Empty;

                                                        i_device.BuildDeviceMessage(1280, 0, 3500, ref errorCode, ref dpValue, ref commandDescription);
                                                        // Substring(5) drops the first five characters of
                                                        // the built error code and keeps the rest, so
                                                        // errorCode must be at least five characters long or
                                                        // Substring throws. Worked case: a nine-character
                                                        // code ending in 8007 yields 8007, which is
                                                        // accepted, as is 8000. Any other value is reported
                                                        // in the message.
                                                        string currentError = errorCode.Substring(5);

                                                        if (currentError == "8007" || currentError == "8000")
                                                        {
                                                            // For an accepted code two more commands are sent,
                                                            // SetCommand(1024u, 1, 0) and then SetCommand(1280u,
                                                            // 1024, 0). updateRes is set to OK only when both
                                                            // succeed.
                                                            resultCode = i_device.SetCommand(1024u, 1, 0);
                                                            if (resultCode.ResultCodeIsCorrect())
                                                            {
                                                                resultCode = i_device.SetCommand(1280u, 1024, 0);
                                                                if (resultCode.ResultCodeIsCorrect())
                                                                {
                                                                    updateRes = "OK";
                                                                }
                                                                else
                                                                {
                                                                    updateRes = string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), "ND");
                                                                    AlienGlobals.SendSuiteMessage($"Errore UpdateBOOT from PROTOCOL, SN: {i_device.SerialNumber}, ERRORE durante l'uscita dalla macchina a stati = {resultCode}");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                updateRes = string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), "ND");
                                                                AlienGlobals.SendSuiteMessage($"Errore UpdateBOOT from PROTOCOL, SN: {i_device.SerialNumber}, ERRORE durante l'uscita dalla macchina a stati = {resultCode}");
                                                            }
                                                        }
                                                        else
                                                        {
                                                            updateRes = string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), currentError);
                                                            AlienGlobals.SendSuiteMessage($"Errore UpdateBOOT from PROTOCOL, SN: {i_device.SerialNumber}, ERRORE durante l'update = {currentError}");
                                                        }
                                                    }

                                                    // Any result other than OK stays on screen until the
                                                    // user clicks. On OK the helper is closed, and
                                                    // StartAOS relaunches the application; its code
                                                    // becomes the return value.
                                                    if (updateRes != "OK")
                                                    {
                                                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", updateRes);
                                                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                                    }
                                                    else
                                                    {
                                                        AlienGlobals.longOperationHelper.Close();
                                                        AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_DEVICE_INITIALIZATION"));
                                                        resultCode = StartAOS(i_device);
                                                    }
                                                }
                                                else
                                                {
                                                    AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), 0));
                                                    await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                                }
                                            }
                                            else
                                            {
                                                AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), 0));
                                                await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                            }
                                        }
                                        else
                                        {
                                            AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", string.Format(AlienGlobals.GetTranslation("IDS_ERROR_UPDATING_BOOT"), AlienGlobals.GetMessageFromResultCode(resultCode), 0));
                                            await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                        }
                                    }
                                }
                                else
                                {
                                    AlienGlobals.SendSuiteMessage($"Errore UpdateBOOT, temperatura eccessiva: (Temperatura {temperature}) - SN: {i_device.SerialNumber}");
                                }
                            }
                            else
                            {
                                AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_NOT_POSSIBLE_NO_POWER_SUPPLY"));
                                await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                            }

                            // The helper is closed on every path that got past the ability check,
                            // including after error messages the user has clicked through.
                            AlienGlobals.longOperationHelper.Close();
                        }
                    }
                }
            }

            return resultCode;
        }

        /// <summary>
        /// Three steps, each needed by the next: SetCommand(2304u, 1, 0), GetOperationID to obtain
        /// the operation identifier, then ExportCompressAndSendLogFile for that identifier with
        /// true. Any exception is caught and turned into false, so a failure here never interrupts
        /// the status polling in UpdateBOOT.
        /// </summary>
        private bool ExportLogUpdateBOOT(AlienDevice i_device)
        {
            AlienGlobals.WriteLog("ExportLogUpdateBOOT");
            try
            {
                ResultCode resultCode = i_device.SetCommand(2304u, 1, 0);

                if (resultCode.ResultCodeIsCorrect())
                {
                    string idOperation = "";

                    resultCode = i_device.GetOperationID(ref idOperation);

                    if (resultCode.ResultCodeIsCorrect())
                    {
                        if (i_device.ExportCompressAndSendLogFile(idOperation, true))
                        {
                            AlienGlobals.WriteLog("exportLog ok");
                            return true;
                        }
                        else
                        {
                            AlienGlobals.WriteLog("exportLog error");
                            return false;
                        }
                    }
                    else
                    {
                        AlienGlobals.WriteLog("exportLog getOperationID: " + resultCode);
                        return false;
                    }
                }
                else
                {
                    AlienGlobals.WriteLog("exportLog setCommand: " + resultCode);
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>  
        /// Update the FMW of the device
        /// </summary>  
        /// <param name="i_device">Alien device</param>  
        /// <returns>ResultCode - Update FMW result</returns>
        private async Task<ResultCode> UpdateFMW(AlienDevice i_device, bool skipPowerCheck, bool isBoot)
        {
            // Two stages run in turn. The first handles the AOS package at the device's
            // FMWVersionForUpdates. The second handles the AOSFiles package at the fixed string
            // 1.00.00, and runs only if resultCode is still successful after the first, which
            // includes the case where no AOS download was needed.
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_CHECK_DOWNLOAD_FW"));

                DeleteOldFiles(); // Must be before the UpdateManager creations
                List<ReportLineData>? report = null;
                // The report read here is given to both UpdateManager instances, so both stages
                // work from the same list reference.
                i_device.CheckAndExportReportFile(ref report);

                // Update AOS.bin
                UpdateManager umAOS = new UpdateManager(i_device, "AOS", i_device.FMWVersionForUpdates);
                umAOS.Report = report; // Export the report to the UpdateManager
                bool filesToDownload = false;
                // The user is prompted only when the check returns 0 and reports files to
                // download. A non-zero check, or no files, goes straight to the AOSFiles stage.
                if (umAOS.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref filesToDownload, isBoot) == 0 && filesToDownload)
                {
                    AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_DEVICE_OFFICIAL_USB_MESSAGE"));
                    await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                    AlienGlobals.longOperationHelper.Close();

                    bool isPowered = skipPowerCheck;
                    if (!isPowered)
                    {
                        int retry = 0;
                        do
                        {
                            AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_FW_UPDATE_DEVICE_POWER_MESSAGE"));
                            await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                            AlienGlobals.longOperationHelper.Close();
                            
                            resultCode = i_device.CheckPowerSupply(ref isPowered);
                            retry++;

                            if (resultCode.ResultCodeIsCorrect())
                            {
                                if (isPowered)
                                {
                                    break;
                                }
                            }
                        }
                        while (retry < 3);
                    }

                    if (isPowered)
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_TEXT", AlienGlobals.GetTranslation("IDS_FW_UPDATE_IN_PROGRESS"));
                        AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_FW"));
                        // The install runs only if the download returns 0 and yields a non-empty
                        // list that contains AOS.bin. After a successful UpdateAOS the device is
                        // reinitialised. A failure is reported to the suite and shown until the
                        // user clicks. downloadedFiles is cleared afterwards whether or not
                        // AOS.bin was found.
                        if (umAOS.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, isBoot) == 0 && umAOS.downloadedFiles != null)
                        {
                            if (umAOS.downloadedFiles.Count > 0)
                            {
                                int posAOS = umAOS.GetDownloadedFilePosition("AOS.bin");
                                if (posAOS != -1)
                                {
                                    resultCode = i_device.UpdateAOS(umAOS.downloadedFiles[posAOS].File, "AOS.bin");
                                    if (resultCode.ResultCodeIsCorrect())
                                    {
                                        resultCode = i_device.InitializeDevice();
                                    }
                                    else
                                    {
                                        AlienGlobals.SendSuiteMessage($"Errore UpdateAOS (resultCode {resultCode}) - SN: {i_device.SerialNumber} - AOS Version: {i_device.FMWVersionForUpdates}");
                                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetMessageFromResultCode(resultCode));
                                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                    }
                                }

                                umAOS.downloadedFiles = null;
                            }
                        }
                    }
                    else
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_FW_UPDATE_NOT_POSSIBLE_NO_POWER_SUPPLY"));
                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                    }

                    AlienGlobals.longOperationHelper.Close();
                }

                // Update AOSFiles.zip
                if (resultCode.ResultCodeIsCorrect())
                {
                    // AOSFiles is checked against a fixed version string rather than a device
                    // version. ImportFMWFiles runs only when files were found and downloaded, and
                    // its code is returned.
                    UpdateManager umFiles = new UpdateManager(i_device, "AOSFiles", "1.00.00");
                    umFiles.Report = report; // Export the report to the UpdateManager
                    bool filesToDownloadFiles = false;
                    if (umFiles.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref filesToDownloadFiles, isBoot) == 0)
                    {
                        if (filesToDownloadFiles)
                        {
                            if (umFiles.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, isBoot) == 0)
                            {
                                AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_FW_FILES"));
                                resultCode = i_device.ImportFMWFiles();
                            }
                        }
                    }
                }
            }

            return resultCode;
        }

        /// <summary>  
        /// Update the FMW of the device from the given package
        /// </summary>  
        /// <param name="i_device">Alien device</param>  
        /// <returns>ResultCode - Update FMW result</returns>
        private async Task<ResultCode> UpdateFMW(AlienDevice i_device, bool skipPowerCheck, string package, bool isBoot)
        {
            // Same flow as the three-argument overload, except that the first stage uses the given
            // package name instead of AOS; RegisterDevice passes AOSBOOT. The AOSFiles stage is
            // unchanged.
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_CHECK_DOWNLOAD_FW"));

                DeleteOldFiles(); // Must be before the UpdateManager creations
                List<ReportLineData>? report = null;
                i_device.CheckAndExportReportFile(ref report);

                // Update AOS.bin
                UpdateManager umAOS = new UpdateManager(i_device, package, i_device.FMWVersionForUpdates);
                umAOS.Report = report; // Export the report to the UpdateManager
                bool filesToDownload = false;
                if (umAOS.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref filesToDownload, isBoot) == 0 && filesToDownload)
                {
                    AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_DEVICE_OFFICIAL_USB_MESSAGE"));
                    await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                    AlienGlobals.longOperationHelper.Close();

                    bool isPowered = skipPowerCheck;
                    if (!isPowered)
                    {
                        int retry = 0;
                        do
                        {
                            AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_FW_UPDATE_DEVICE_POWER_MESSAGE"));
                            await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                            AlienGlobals.longOperationHelper.Close();

                            resultCode = i_device.CheckPowerSupply(ref isPowered);
                            retry++;

                            if (resultCode.ResultCodeIsCorrect())
                            {
                                if (isPowered)
                                {
                                    break;
                                }
                            }
                        }
                        while (retry < 3);
                    }

                    if (isPowered)
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_TEXT", AlienGlobals.GetTranslation("IDS_FW_UPDATE_IN_PROGRESS"));
                        AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_FW"));
                        if (umAOS.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, isBoot) == 0 && umAOS.downloadedFiles != null)
                        {
                            if (umAOS.downloadedFiles.Count > 0)
                            {
                                int posAOS = umAOS.GetDownloadedFilePosition("AOS.bin");
                                if (posAOS != -1)
                                {
                                    resultCode = i_device.UpdateAOS(umAOS.downloadedFiles[posAOS].File, "AOS.bin");
                                    if (resultCode.ResultCodeIsCorrect())
                                    {
                                        resultCode = i_device.InitializeDevice();
                                    }
                                    else
                                    {
                                        AlienGlobals.SendSuiteMessage($"Errore UpdateAOS (resultCode {resultCode}) - SN: {i_device.SerialNumber} - AOS Version: {i_device.FMWVersionForUpdates}");
                                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetMessageFromResultCode(resultCode));
                                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                    }
                                }

                                umAOS.downloadedFiles = null;
                            }
                        }
                    }
                    else
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_FW_UPDATE_NOT_POSSIBLE_NO_POWER_SUPPLY"));
                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                    }

                    AlienGlobals.longOperationHelper.Close();
                }

                // Update AOSFiles.zip
                if (resultCode.ResultCodeIsCorrect())
                {
                    UpdateManager umFiles = new UpdateManager(i_device, "AOSFiles", "1.00.00");
                    umFiles.Report = report; // Export the report to the UpdateManager
                    bool filesToDownloadFiles = false;
                    if (umFiles.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref filesToDownloadFiles, isBoot) == 0)
                    {
                        if (filesToDownloadFiles)
                        {
                            if (umFiles.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, isBoot) == 0)
                            {
                                AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_FW_FILES"));
                                resultCode = i_device.ImportFMWFiles();
                            }
                        }
                    }
                }
            }

            return resultCode;
        }

        /// <summary>  
        /// Recovers the AOS of a device that is in boot
        /// </summary>  
        /// <param name="i_device">Alien device</param>  
        /// <returns>ResultCode - Update FMW result</returns>
        private async Task<ResultCode> RecoveryAOS(AlienDevice i_device, bool skipPowerCheck, string package)
        {
            // Reinstalls AOS while the device is in its BOOT session, as StartAOS does from its
            // BOOT branch. It differs from UpdateFMW in three ways. The signature is read with
            // true. The AOS stage is checked and downloaded with isBoot true and installed through
            // UpdateAOSAlreadyInBoot. The power prompt is shown once, with no CheckPowerSupply
            // call.
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                // The cleaned SerialNumberBoot tags this suite log entry, matching the messages
                // StartAOS sends when recovery fails.
                AlienGlobals.SendSuiteMessageWithObject("WS_LOG", $"Avvio RecoveryAOS", AlienGlobals.GetCleanSerialNumber(i_device.SerialNumberBoot));
                i_device.GetDeviceSignature(true);
                AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_CHECK_DOWNLOAD_FW"));

                DeleteOldFiles(); // Must be before the UpdateManager creations
                List<ReportLineData>? report = null;
                i_device.CheckAndExportReportFile(ref report);

                // Update AOS.bin
                UpdateManager umAOS = new UpdateManager(i_device, package, i_device.FMWVersionForUpdates);
                umAOS.Report = report; // Export the report to the UpdateManager
                bool filesToDownload = false;
                if (umAOS.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref filesToDownload, true) == 0 && filesToDownload)
                {
                    AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_BOOT_UPDATE_DEVICE_OFFICIAL_USB_MESSAGE"));
                    await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                    AlienGlobals.longOperationHelper.Close();

                    bool isPowered = skipPowerCheck;
                    if (!isPowered)
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_FW_UPDATE_DEVICE_POWER_MESSAGE"));
                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                        AlienGlobals.longOperationHelper.Close();

                        // isPowered is set after the click without reading the supply, so the
                        // install goes ahead as soon as the user confirms.
                        isPowered = true;
                    }

                    if (isPowered)
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_TEXT", AlienGlobals.GetTranslation("IDS_FW_UPDATE_IN_PROGRESS"));
                        AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_FW"));
                        if (umAOS.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, true) == 0 && umAOS.downloadedFiles != null)
                        {
                            if (umAOS.downloadedFiles.Count > 0)
                            {
                                int posAOS = umAOS.GetDownloadedFilePosition("AOS.bin");
                                if (posAOS != -1)
                                {
                                    resultCode = i_device.UpdateAOSAlreadyInBoot(umAOS.downloadedFiles[posAOS].File, "AOS.bin");
                                    if (resultCode.ResultCodeIsCorrect())
                                    {
                                        resultCode = i_device.InitializeDevice();
                                    }
                                    else
                                    {
                                        AlienGlobals.SendSuiteMessage($"Errore UpdateAOS (resultCode {resultCode}) - SN: {i_device.SerialNumber} - AOS Version: {i_device.FMWVersionForUpdates}");
                                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetMessageFromResultCode(resultCode));
                                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                                    }
                                }

                                umAOS.downloadedFiles = null;
                            }
                        }
                    }
                    else
                    {
                        AlienGlobals.longOperationHelper.Show("LONGOPERATIONHELPER_BUTTON", AlienGlobals.GetTranslation("IDS_FW_UPDATE_NOT_POSSIBLE_NO_POWER_SUPPLY"));
                        await Task.Run(() => AlienGlobals.longOperationHelper.WaitButtonClicked());
                    }

                    AlienGlobals.longOperationHelper.Close();
                }

                // Update AOSFiles.zip
                if (resultCode.ResultCodeIsCorrect())
                {
                    UpdateManager umFiles = new UpdateManager(i_device, "AOSFiles", "1.00.00");
                    umFiles.Report = report; // Export the report to the UpdateManager
                    bool filesToDownloadFiles = false;
                    // The AOSFiles check and download use isBoot false, while the AOS stage above
                    // used true.
                    if (umFiles.CheckIfThereAreFilesToDownload(AlienGlobals.DESTINATION_DEVICE_PANEL, ref filesToDownloadFiles, false) == 0)
                    {
                        if (filesToDownloadFiles)
                        {
                            if (umFiles.DownloadCheckedFiles(AlienGlobals.DESTINATION_DEVICE_PANEL, false) == 0)
                            {
                                AlienGlobals.connectDeviceEvent.UpdateText(AlienGlobals.GetTranslation("IDS_UPDATING_FW_FILES"));
                                resultCode = i_device.ImportFMWFiles();
                            }
                        }
                    }
                }
            }

            return resultCode;
        }

        /// <summary>  
        /// Deletes old files contained in the update folder
        /// </summary>  
        private static void DeleteOldFiles()
        {
            // Delete folders
            DirectoryInfo di = new DirectoryInfo(AlienGlobals.UpdateDir);
            // Every subdirectory is removed recursively, then every file directly in UpdateDir,
            // leaving the folder itself in place. AlienGlobals.UpdateDir must exist, because
            // GetDirectories throws DirectoryNotFoundException otherwise. A locked file makes
            // Delete throw an IOException, which stops the update that called this method.
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                dir.Delete(true);
            }

            // Delete files
            DirectoryInfo df = new DirectoryInfo(AlienGlobals.UpdateDir);
            foreach (FileInfo file in df.GetFiles())
            {
                file.Delete();
            }
        }

        /// <summary>  
        /// Writes a message to the log file
        /// </summary>  
        /// <param name="msg">The message provides to log</param>
        private void WriteLog(string msg)
        {
            string? currentDateTime = DateTime.Now.ToString("HH:mm:ss:fff");

            if (!File.Exists(pathLog))
            {
                using (StreamWriter sw = File.CreateText(pathLog))
                {
                    sw.WriteLine(currentDateTime + " - " + msg);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(pathLog))
                {
                    sw.WriteLine(currentDateTime + " - " + msg);
                }
            }
        }

        /// <summary>
        /// Stress test for updating the FMW
        /// </summary>
        private void StressTest(AlienDevice i_device)
        {
            WriteLog("Inizio Procedura");

            if (i_device != null)
            {
                i_device.SetLanguage(AlienGlobals.Language);
                ResultCode resultCode = i_device.ConnectDevice();

                if (resultCode.ResultCodeIsCorrect())
                {
                    for (int i = 0; i < 100; i++)
                    {
                        WriteLog("giro: " + i);

                        if (i == 0)
                        {
                            resultCode = i_device.ChangeSession(OSType.LAUNCH_APP);
                        }

                        if (resultCode.ResultCodeIsCorrect())
                        {
                            resultCode = i_device.InitializeDevice();
                            if (resultCode.ResultCodeIsCorrect())
                            {
                                resultCode = UpdateFMWStressTest(i_device);
                                if (resultCode.ResultCodeIsCorrect())
                                {
                                    resultCode = i_device.InitializeDevice();
                                    if (resultCode.ResultCodeIsCorrect())
                                    {
                                        WriteLog("Procedura OK, versione FMW: " + i_device.FMWVersion);
                                    }
                                    else
                                    {
                                        WriteLog("Errore verificando che l'app sia stata installata correttamente: " + resultCode);
                                        break;
                                    }
                                }
                                else
                                {
                                    WriteLog("Errore aggiornando FMW: " + resultCode);
                                    break;
                                }
                            }
                            else
                            {
                                WriteLog("Errore InitializeDevice: " + resultCode);
                                break;
                            }
                        }
                        else
                        {
                            WriteLog("Errore mandando in boot: " + resultCode);
                            break;
                        }
                    }
                }
                else
                {
                    WriteLog("Errore ConnectDevice: " + resultCode);
                }
            }
            WriteLog("Fine Procedura");
        }


        /// <summary>  
        /// Update the BOOT of the device
        /// </summary>  
        /// <param name="file">BOOT file content</param>  
        /// <returns>ResultCode - Update BOOT result</returns>
        public ResultCode StressTest_UpdateBoot(AlienDevice i_device, byte[] file)
        {
            // Updates BOOT from bytes the caller supplies instead of a server download, then
            // relaunches through StartAOS. A null device, a failing
            // CheckFMWVersionBeforeSendingCommand(146), or a denied or failed ability query each
            // log a line and return ResultCode(39321).
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                AlienGlobals.WriteLog("i_device OK");

                if (i_device.CheckFMWVersionBeforeSendingCommand(146))
                {
                    int getAbil = 0;

                    if (!this.abilBoot)
                    {
                        getAbil = i_device.GetAbilUpdateBOOT(i_device.SerialNumber, i_device.BOOTVersionForUpdates, ref abilBoot);
                    }

                    if (getAbil == 0 && abilBoot)
                    {
                        float temperature = 0;
                        // A reading at or above 80 only logs a warning; unlike UpdateBOOT, it does
                        // not stop the update. The value logged is the return of GetTemperature,
                        // while the reading itself goes into the local.
                        AlienGlobals.WriteLog("Temperatura: " + i_device.GetTemperature(ref temperature));
                        if (temperature >= 80f)
                        {
                            AlienGlobals.WriteLog("WARNING");
                        }

                        AlienGlobals.WriteLog("CheckAbilUpdateBOOT con resultCode: " + abilBoot);

                        if (resultCode.ResultCodeIsCorrect())
                        {
                            // The bytes are sent under the name FMW.bin. StartAOS runs only after
                            // a successful update, and its code becomes the result.
                            resultCode = i_device.UpdateBOOT(file, "FMW.bin");
                            AlienGlobals.WriteLog("UpdateBOOT con resultCode: " + resultCode);

                            if (resultCode.ResultCodeIsCorrect())
                            {
                                resultCode = StartAOS(i_device);
                                AlienGlobals.WriteLog("StartAOS (updateBOOT OK) con resultCode: " + resultCode);
                            }
                        }
                        else
                        {
                            AlienGlobals.SendSuiteMessage($"Errore CheckAbilUpdateBOOT (resultCode {resultCode}) - SN: {i_device.SerialNumber}");
                            resultCode = StartAOS(i_device);
                            AlienGlobals.WriteLog("StartAOS (updateBOOT ERROR) con resultCode: " + resultCode);
                        }
                    }
                    else
                    {
                        AlienGlobals.WriteLog("GetAbilUpdateBOOT con errore: " + getAbil);
                        resultCode = new ResultCode(39321);
                    }
                }
                else
                {
                    AlienGlobals.WriteLog("CheckFMWVersionBeforeSendingCommand torna FALSE");
                    resultCode = new ResultCode(39321);
                }
            }
            else
            {
                AlienGlobals.WriteLog("i_device NULL");
                resultCode = new ResultCode(39321);
            }

            return resultCode;
        }

        public ResultCode StressTest_UpdateAos(AlienDevice i_device, byte[] file)
        {
            // Installs AOS from caller bytes with no server check, power prompt or temperature
            // check. UpdateDir is emptied first. UpdateAOS, InitializeDevice and ImportFMWFiles
            // then run in that order, each only if the one before succeeded. A null device returns
            // ResultCode(0).
            ResultCode resultCode = new ResultCode(0);

            if (i_device != null)
            {
                AlienGlobals.WriteLog("Device OK");
                DeleteOldFiles();
                AlienGlobals.WriteLog("DeleteOldFiles OK");
                resultCode = i_device.UpdateAOS(file, "AOS.bin");
                AlienGlobals.WriteLog("UpdateAOS con resultCode: " + resultCode);

                if (resultCode.ResultCodeIsCorrect())
                {
                    resultCode = i_device.InitializeDevice();
                    AlienGlobals.WriteLog("InitializeDevice con resultCode: " + resultCode);

                    if (resultCode.ResultCodeIsCorrect())
                    {
                        resultCode = i_device.ImportFMWFiles();
                        AlienGlobals.WriteLog("ImportFMWFiles con resultCode: " + resultCode);
                    }
                }
            }
            return resultCode;
        }


        /// <summary>  
        /// Update the FMW of the device for the stress test
        /// </summary>  
        private ResultCode UpdateFMWStressTest(AlienDevice i_device)
        {
            WriteLog("in UpdateFMW");
            ResultCode resultCode = new ResultCode(0);

            // Aggiorna AOS.bin
            if (i_device.FMWVersionForUpdates == "01.00.00" || i_device.FMWVersionForUpdates == "01.02.00")
            {
                WriteLog("carico FMW 1.01");
                resultCode = i_device.UpdateAOS(File.ReadAllBytes(Path.Combine(AlienGlobals.UpdateDir, "AOS_1_01.bin")), "AOS.bin");
                if (resultCode.ResultCodeIsCorrect())
                    WriteLog("updated FMW 1.01");
            }
            else if (i_device.FMWVersionForUpdates == "01.01.00")
            {
                WriteLog("carico FMW 1.02");
                resultCode = i_device.UpdateAOS(File.ReadAllBytes(Path.Combine(AlienGlobals.UpdateDir, "AOS_1_02.bin")), "AOS.bin");
                if (resultCode.ResultCodeIsCorrect())
                    WriteLog("updated FMW 1.02");
            }
            else
            {
                WriteLog("Errore versione FMW non riconosciuta: " + i_device.FMWVersionForUpdates);
            }

            WriteLog("fine UpdateFMW");
            return resultCode;
        }

        /// <summary>
        /// Any new Win32_USBHub instance, not only this device, triggers a full USB rescan. The
        /// rescan reads the whole device list, so it does not matter which hub changed.
        /// ManagementEventWatcher raises this handler on its own thread, not the UI thread.
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            SearchForConnectedDevice(CommunicationType.USB);
        }

        /// <summary>
        /// Removal is handled the same way as insertion: SearchForConnectedDevice works out from
        /// the new count whether to raise Connect or Disconnect.
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            SearchForConnectedDevice(CommunicationType.USB);
        }

        /// <summary>
        /// Starts two WMI watchers that poll every 2 seconds (WITHIN 2) for Win32_USBHub creation
        /// and deletion. The watchers are locals and are not stored, so they keep running after
        /// this DoWork handler returns and are not stopped here. Each call starts another pair, and
        /// each pair triggers its own rescan.
        /// </summary>
        public void USBDetectionEvent(object sender, DoWorkEventArgs e)
        {
            ManagementEventWatcher insertWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'"));
            insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
            insertWatcher.Start();

            ManagementEventWatcher removeWatcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'"));
            removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
            removeWatcher.Start();

        }

        private static List<USBDeviceInfo> GetUSBDevices()
        {
            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            ManagementObjectCollection collection;
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub"))
                collection = searcher.Get();

            foreach (var device in collection)
            {
                devices.Add(new USBDeviceInfo(
                (string)device.GetPropertyValue("DeviceID"),
                (string)device.GetPropertyValue("PNPDeviceID"),
                (string)device.GetPropertyValue("Description")
                ));
            }

            collection.Dispose();
            return devices;
        }
        #endregion
        private class USBDeviceInfo
        {
            public USBDeviceInfo(string deviceID, string pnpDeviceID, string description)
            {
                this.DeviceID = deviceID;
                this.PnpDeviceID = pnpDeviceID;
                this.Description = description;
            }
            public string DeviceID { get; private set; }
            public string PnpDeviceID { get; private set; }
            public string Description { get; private set; }
        }
    }
}
