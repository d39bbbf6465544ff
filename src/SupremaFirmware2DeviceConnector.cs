/*
 * Connects the application to a biometric access terminal through the BS2 API. Every call uses the
 * inherited SDK context and the device handle that the connect step obtains. The constructor
 * initialises the context. ConnectEthernet opens the device, reads its capabilities and starts
 * live log monitoring. Most device operations pause that monitoring, call the API, and restart it
 * on both the success and the error path. User records go to the device as marshalled BS2UserBlob
 * structures with unmanaged card and fingerprint buffers, and come back as DataTables built from
 * paged reads. Stored events come back through a paged log reader and live events through a
 * callback that raises UserVerify. Failures are logged, recorded in _lastError/_lastErrorString
 * and raised through ErrorConnectingDevice, and the method then returns false, null or an empty
 * value.
 */
using System;
using System.Collections;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using AccessUtils;
using DeviceConnections;
using SupremaServer;

namespace SupremaFirmware2DeviceConnector
{
    /// <summary>
    /// Device connection for the SupremaFirmware2 type. Every API call passes the inherited
    /// _sdkContext and the deviceID field, so ConnectEthernet must succeed before the user, log and
    /// scan methods can reach a terminal.
    /// </summary>
    public class SupremaFirmware2DeviceConnector : DeviceConnection
    {
        #region private consts

        /// <summary>
        /// Largest number of users requested per BS2_GetUserInfos call in BuildAllUserInfoTable.
        /// With 2500 users on the device the pages hold 1024, 1024 and 452 users.
        /// </summary>
        private const int USER_PAGE_SIZE = 1024;

        /// <summary>
        /// StartEnrollWithReturn sizes its buffer as TEMPLATE_SIZE * 2 = 768 bytes. That is the
        /// same per-finger stride PerformSetUserInfo uses when it slices its templates array.
        /// </summary>
        private const int TEMPLATE_SIZE = 384;
        /// <summary>
        /// Number of successful fingerprint scans StartEnrollWithReturn collects. Low-quality
        /// captures are retried and not counted.
        /// </summary>
        private const int NUMBER_OF_SCANS = 2;

        private const string ACCESS_GROUP_NAME = "AccessGroup";
        private const string ACCESS_TZ_NAME = "AccessTZ";

        #endregion

        #region private attributes

        /// <summary>
        /// Handle of the connected terminal. BS2_ConnectDeviceViaIP fills it in ConnectEthernet,
        /// and every later API call passes it. It stays 0 until a connection succeeds.
        /// </summary>
        private uint deviceID = 0;
        /// <summary>
        /// Capability record read by BS2_GetDeviceInfo during ConnectEthernet. PerformSetUserInfo
        /// checks its card, finger, face, name and PIN flags to decide which parts of a user record
        /// to fill.
        /// </summary>
        protected BS2SimpleDeviceInfo deviceInfo;

        /// <summary>
        /// Result of the last StartEnrollWithReturn call: the template bytes on success, or an
        /// empty array when the configuration read, a scan or the verification failed.
        /// </summary>
        private byte[] _templateFinal;

        #endregion

        #region SDK imports

        // Manage live log from BioStar

        API.OnLogReceived cbOnLogReceived = null;
        /// <summary>
        /// The log callback field above and this card-scan field hold delegates that are passed to
        /// native code. Keeping them in fields leaves them reachable for as long as the API may
        /// invoke them.
        /// </summary>
        API.OnReadyToScan cbCardOnReadyToScan = null;
        API.OnReadyToScan cbFingerOnReadyToScan = null;

        #endregion

        #region constructor | destructor

        /// <summary>
        /// All arguments go to the base class. The constructor then tags the device type in both
        /// the time-tracking and device enumerations, and runs InitSDK so that a context exists
        /// before ConnectEthernet is called.
        /// </summary>
        public SupremaFirmware2DeviceConnector(string idDevice, string name, string location,
            uint serialNumber, string ip, int port, int intervalRealTime, int supremaMode,
            SupremaServer.SupremaServer supremaServer, bool timeDevice, bool accessDevice,
            bool deleteMovimentsAfterImport, bool isIntegrated, bool needCardConversion,
            bool needSentTwoCards, int numberToAddTwoCards)
            : base(idDevice, name, location, serialNumber, ip, port, intervalRealTime,
            supremaMode, supremaServer, timeDevice, accessDevice, deleteMovimentsAfterImport,
            isIntegrated, needCardConversion, needSentTwoCards, numberToAddTwoCards)
        {
            this._timeTrackDeviceType = TimeTrackDevicesType.SupremaFirmware2;
            this._deviceType = DevicesType.SupremaFirmware2;

            InitSDK();
        }

        #endregion

        /// <summary>
        /// Allocates and initialises the API context. Once the inherited _supremaInitSDKv2 flag is
        /// set, later calls return true at once and do not touch _sdkContext again.
        /// </summary>
        public override bool  InitSDK()
        {
            if (_supremaInitSDKv2)
                return true;

            // Allocate a context
            _sdkContext = API.BS2_AllocateContext();
            // A zero pointer means allocation failed. The flag stays false, so the next InitSDK
            // call tries again from the start.
            if (_sdkContext == IntPtr.Zero)
            {
                return false;
            }

            // Initialize the SDK
            BS2ErrorCode result = (BS2ErrorCode)API.BS2_Initialize(_sdkContext);
            // If initialisation fails, the newly allocated context is released before false is
            // returned, so a retry begins with a fresh allocation.
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                API.BS2_ReleaseContext(_sdkContext);
                return false;
            }

            // The flag is set only after both allocation and initialisation succeeded.
            _supremaInitSDKv2 = true;

            return true;
        }

        /// <summary>
        /// Funcao que efectua a ligacao do aparelho ao software.
        /// </summary>
        /// <returns>Devolve TRUE se realizadas com sucesso, em caso de
        ///  erro na operacao devolve FALSE.</returns>
        public override bool ConnectEthernet()
        {
            // The steps run in order: open the device, read its capabilities, mark it connected,
            // raise ConnectedDevice, start monitoring. Any failure along the way is reported as
            // LOGIN_FAILED.
            try
            {

                LogMessage("this._ip:  "+ _ip);
                LogMessage("this._port:  " + _port);

                // The device handle is written to deviceID. A non-success code is logged with its
                // value and then turned into an exception, so the shared catch block does the
                // error reporting.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_ConnectDeviceViaIP(_sdkContext, _ip, (UInt16)_port, out deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("API.BS2_ConnectDeviceViaIP:  " + result);
                    throw new Exception("BS_SetDeviceID");
                }

                // PerformSetUserInfo needs these capabilities. If they cannot be read, the
                // connection just opened is closed before failing, so no half-opened device is
                // left behind.
                result = (BS2ErrorCode)API.BS2_GetDeviceInfo(_sdkContext, deviceID, out deviceInfo);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    API.BS2_DisconnectDevice(_sdkContext, deviceID);
                    throw new Exception("BS2_GetDeviceInfo");
                }

                // The connected flag and the ConnectedDevice event come before monitoring starts.
                // The result of StartRealTimeReads does not change what this method returns.
                _connected = true;

                ConnectedDevice(this, _idDevice);

                StartRealTimeReads();

                return true;
            }
            catch (Exception ex)
            {
                // Any failure above leaves _connected false, records LOGIN_FAILED and raises
                // ErrorConnectingDevice with the device's id, name and address.
                _connected = false;
                LogMessage("ConnectEthernet: " + ex.Message, ex);

                _lastError = LastError.LOGIN_FAILED;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Ligacao por porta serie, nao suportada por este aparelho.
        /// </summary>
        /// <returns>Devolve sempre FALSE.</returns>
        public override bool ConnectCOM()
        {
            try
            {

                // Every call ends in the catch block, so callers get false with
                // CONNECT_COM_CONFIG_ERROR recorded and the error event raised.
                throw new Exception();

            }
            catch (Exception ex)
            {
                LogMessage("ConnectCom: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que termina a ligacao do aparelho ao software.
        /// </summary>
        /// <returns>Devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool Disconnect()
        {
            try
            {
                // Only a successful API disconnect clears _connected, raises DisconnectedDevice
                // and stops live monitoring. Any other code is reported as DISCONNECT_ERROR, and
                // _connected keeps its previous value.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_DisconnectDevice(_sdkContext, deviceID);
                if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    _connected = false;
                    DisconnectedDevice(this, _idDevice);
                    StopRealTimeReads();
                    return true;
                }

                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("Disconnect: " + ex.Message, ex);

                _lastError = LastError.DISCONNECT_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que activa ou nao o aparelho.
        /// </summary>
        /// <param name="enable">True - activo | False - nao activo</param>
        /// <returns>Devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool EnableDevice(bool enable)
        {
            try
            {

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("EnableDevice: " + ex.Message, ex);

                _lastError = LastError.ENABLE_DEVICE_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que apaga o log de movimentos do aparelho.
        /// </summary>
        /// <returns>Devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool ClearLog(bool byPeriod, DateTime startDate, DateTime endDate)
        {
            try
            {
                // BS2_ClearLog takes no date range, so the whole device log is erased whatever
                // byPeriod, startDate and endDate hold.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_ClearLog(_sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("ClearLog: " + ex.Message, ex);

                _lastError = LastError.CLEAR_LOG;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que apaga tudo o que esta no equipamento, tanto os utilizadores como os
        /// movimentos.
        /// </summary>
        /// <returns>Devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool ClearAllData()
        {
            try
            {
                // The log is cleared first. If that fails, the exception skips BS2_RemoveAllUser,
                // so users are removed only after the log clear has succeeded.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_ClearLog(_sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception();
                }

                // Removes every user record on the terminal. A failure here is reported as
                // CLEAR_ALL_DATA, but the log has already been erased by then.
                result = (BS2ErrorCode)API.BS2_RemoveAllUser(_sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("ClearAllData: " + ex.Message, ex);

                _lastError = LastError.CLEAR_ALL_DATA;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que coloca a data e hora do aparelho a coincidir com a data e hora
        /// do local.
        /// </summary>
        /// <param name="timeZoneGMT">Time Zone</param>
        /// <returns>devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool SetDeviceTime(int timeZoneGMT)
        {
            try
            {
                // Live monitoring is paused and given 200 ms before the clock changes. It is
                // restarted on both the success path and the catch path.
                StopRealTimeReads();
                System.Threading.Thread.Sleep(200);

                // For timeZoneGMT outside -12..12, the host's local time is sent unchanged.
                DateTime timeBeforeChanges = DateTime.Now;

                //test for backward compability
                if (timeZoneGMT <= 12 && timeZoneGMT >= -12)
                {
                    //Alterar as horas de acordo com o fuso horario da base de dados
                    TimeZoneInfo tzi = TimeZoneInfo.Local;
                    // BaseUtcOffset excludes daylight saving, and only its whole-hour component is
                    // used. With a base offset of +1 h and timeZoneGMT 0, 10:15:30 local is sent
                    // as 09:15:30. With offset 0 and timeZoneGMT 2, it is sent as 12:15:30.
                    TimeSpan baseUtcOffset = tzi.BaseUtcOffset;
                    // Rebuilding the value from its date and time parts drops the fraction of a
                    // second, so the timestamp starts on a whole second.
                    timeBeforeChanges = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                    timeBeforeChanges = timeBeforeChanges.AddHours(timeZoneGMT - baseUtcOffset.Hours);
                }

                // Convert.ToUInt32 throws for a value below zero or above UInt32.MaxValue. That
                // ends in the SET_DEVICE_TIME error path with monitoring restarted.
                UInt32 currentTime = Convert.ToUInt32(Util.ConvertToUnixTimestamp(timeBeforeChanges));

                BS2ErrorCode result = (BS2ErrorCode)API.BS2_SetDeviceTime(_sdkContext, deviceID, currentTime);

                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception();
                }
                
                StartRealTimeReads();

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("SetDeviceTime: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.SET_DEVICE_TIME;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que coloca a informacao do utilizador no aparelho, com as fingers e
        /// com o numero do cartao assgnados.
        /// </summary>
        /// <param name="enrollNumber">Codigo do utilizador</param>
        /// <param name="name">Nome do utilizador</param>
        /// <param name="password">Pass do utilizador</param>
        /// <param name="enabled">Estado activo ou nao do utilizador</param>
        /// <param name="privilege">Tipo de utilizador, normal, administrador ou master adiministrador</param>
        /// <param name="RFIDCardnumber">Numero do cartao</param>
        /// <returns>devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool SetCompleteUserInfo(int enrollNumber,
            string name,
            int password,
            bool enabled,
            int privilege,
            UInt32 RFIDCardnumber,
            int numberOfFingers,
            Byte[] templates,
            int cardCustomID,
            byte[] faceTemplates)
        {
            // Forwards every argument except faceTemplates to PerformSetUserInfo, passing 0xff in
            // the scheduleGroup position.
            return PerformSetUserInfo(enrollNumber, name, password, enabled, privilege, RFIDCardnumber, numberOfFingers, templates, cardCustomID, 0xff);
        }

        /// <summary>
        /// Funcao que coloca a informacao do utilizador no aparelho, com as fingers, faces e
        /// com o numero do cartao assgnados.
        /// </summary>
        /// <param name="enrollNumber">Codigo do utilizador</param>
        /// <param name="name">Nome do utilizador</param>
        /// <param name="password">Pass do utilizador</param>
        /// <param name="enabled">Estado activo ou nao do utilizador</param>
        /// <param name="privilege">Tipo de utilizador, normal, administrador ou master adiministrador</param>
        /// <param name="RFIDCardnumber">Numero do cartao</param>
        /// <returns>devolve TRUE se realizadas com sucesso, em caso de
        /// erro na operacao devolve FALSE.</returns>
        public override bool SetCompleteUserInfo(int enrollNumber,
            string name,
            int password,
            bool enabled,
            int privilege,
            UInt32 RFIDCardnumber,
            int numberOfFingers,
            Byte[] templates,
            int cardCustomID,
            int scheduleGroup, 
            byte[] faceTemplates)
        {
            // Forwards the caller's scheduleGroup and the remaining arguments, except
            // faceTemplates, to PerformSetUserInfo.
            return PerformSetUserInfo(enrollNumber, name, password, enabled, privilege, RFIDCardnumber, numberOfFingers, templates, cardCustomID, scheduleGroup);
        }

        /// <summary>
        /// Builds one BS2UserBlob from the arguments and the capability flags in deviceInfo. Card
        /// and fingerprint data go into unmanaged buffers that the blob points to. The blob is
        /// enrolled with BS2_EnrolUser and the buffers are freed afterwards. Monitoring is stopped
        /// for the duration and restarted on both exits. Any exception, from bad input or a failing
        /// API code, is reported as SET_USERINFO and gives false.
        /// </summary>
        private bool PerformSetUserInfo(int enrollNumber,
            string name,
            int password,
            bool enabled,
            int privilege,
            UInt32 RFIDCardnumber,
            int numberOfFingers,
            Byte[] templates,
            int cardCustomID,
            int scheduleGroup)
        {
            try
            {
                StopRealTimeReads();
                
                BS2User userInfo = Util.AllocateStructure<BS2User>();
                BS2UserBlob[] userBlob = Util.AllocateStructureArray<BS2UserBlob>(1);
                
                Array.Clear(userInfo.userID, 0, 32);

                // The 32-byte userID field holds the decimal text of enrollNumber in UTF-8,
                // followed by zeros. For example, 1234 becomes the four bytes of "1234" and 28
                // zero bytes.
                byte[] buffer = Encoding.UTF8.GetBytes(enrollNumber.ToString());
                System.Array.Copy(buffer, userInfo.userID, buffer.Length);
                // Version, flag and checksum fields start at zero for the record being sent.
                userInfo.formatVersion = 0;
                userInfo.flag = 0;
                userInfo.version = 0;
                userInfo.fingerChecksum = 0;
                userInfo.faceChecksum = 0;

                // A card is written only when the terminal supports cards and a non-zero number
                // was given, so 0 means "no card".
                if (Convert.ToBoolean(this.deviceInfo.cardSupported) && RFIDCardnumber != 0)
                {
                    userInfo.numCards = 1;
                } else {
                    userInfo.numCards = 0;
                }

                // Convert.ToByte throws for a finger count below 0 or above 255, which leads to
                // the catch block and a false result.
                if (Convert.ToBoolean(deviceInfo.fingerSupported))
                {
                    userInfo.numFingers = Convert.ToByte(numberOfFingers);
                } else {
                    userInfo.numFingers = 0;
                }

                if (Convert.ToBoolean(this.deviceInfo.faceSupported))
                {
                    userInfo.numFaces = 0;
                } else {
                    userInfo.numFaces = 0;
                }

                // The blob receives a copy of userInfo as it stands at this point. The checks
                // further down read the counts from the local userInfo, which holds the same
                // values.
                userBlob[0].user = userInfo;

                // The user is valid from one day before now until ten years ahead, so a device
                // clock a little behind the host still treats the new user as active.
                userBlob[0].setting.startTime = Convert.ToUInt32(Util.ConvertToUnixTimestamp(DateTime.Now.AddDays(-1)));
                userBlob[0].setting.endTime = Convert.ToUInt32(Util.ConvertToUnixTimestamp(DateTime.Now.AddYears(10)));
                // Default authentication modes. The card and finger modes are replaced further
                // down when those credentials are present.
                userBlob[0].setting.fingerAuthMode = 0xff;
                userBlob[0].setting.cardAuthMode = 0xff;
                userBlob[0].setting.idAuthMode = 0xfe;
                // Fixed security level applied to every user enrolled through this method.
                userBlob[0].setting.securityLevel = 3; //Default like in facestation

                // The name buffer is 192 bytes and is filled only when the terminal supports
                // names. A UTF-8 name longer than 192 bytes makes Array.Copy throw, and the
                // enrolment fails.
                System.Array.Clear(userBlob[0].name, 0, 192);
                if (Convert.ToBoolean(this.deviceInfo.userNameSupported))
                {
                    buffer = Encoding.UTF8.GetBytes(name);
                    System.Array.Copy(buffer, userBlob[0].name, buffer.Length);
                }

                // No photo is sent: its size is zero and its 16384-byte buffer is cleared.
                userBlob[0].photo.size = 0;
                System.Array.Clear(userBlob[0].photo.data, 0, 16384);

                // The PIN is the decimal text of password in ASCII inside a 32-byte buffer. It is
                // written only when PINs are supported and password is not zero, so 4321 becomes
                // "4321".
                System.Array.Clear(userBlob[0].pin, 0, 32);
                if (Convert.ToBoolean(this.deviceInfo.pinSupported) && password != 0)
                {
                    byte[] newPasswordArray = Encoding.ASCII.GetBytes(password.ToString());
                    System.Array.Copy(newPasswordArray, userBlob[0].pin, newPasswordArray.Length);
                }

                // Card credential: an unmanaged block sized for one BS2CSNCard is allocated, and
                // the card is written into it as a type byte, a size byte and 32 data bytes.
                if (userInfo.numCards > 0)
                {
                    userBlob[0].setting.cardAuthMode = 2;
                    userBlob[0].cardObjs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BS2CSNCard)) * userInfo.numCards);

                    IntPtr ptrForUnmanagedMemory = userBlob[0].cardObjs;

                    // The number is turned into hex and left-padded to 64 digits, which gives
                    // exactly 32 bytes with the most significant byte first. For example, 0x1A2B
                    // becomes 30 zero bytes followed by 0x1A and 0x2B.
                    string hexValue = RFIDCardnumber.ToString("X");
                    while (hexValue.Length < 64)
                    {
                        hexValue = "0" + hexValue;
                    }

                    int numChars = hexValue.Length;
                    byte[] bytes = new byte[numChars / 2];
                    for (int i = 0; i < numChars; i += 2)
                        bytes[i / 2] = Convert.ToByte(hexValue.Substring(i, 2), 16);

                    byte type = 0x2A;
                    // The size byte is always 32 here, the length of the padded array.
                    byte size = Convert.ToByte(bytes.Length);

                    Marshal.WriteByte(ptrForUnmanagedMemory, type);
                    ptrForUnmanagedMemory += 1;
                    Marshal.WriteByte(ptrForUnmanagedMemory, size);
                    ptrForUnmanagedMemory += 1;

                    // The card data starts two bytes into the block, right after the type and size
                    // bytes.
                    Marshal.Copy(bytes, 0, ptrForUnmanagedMemory, 32);
                    ptrForUnmanagedMemory += 32;
                }
                else
                {
                    userBlob[0].cardObjs = IntPtr.Zero;
                }

                // Fingerprints are taken from templates in 768-byte slices, with slice i starting
                // at i * 768. The array must hold at least numFingers * 768 bytes, or Marshal.Copy
                // throws.
                if (userInfo.numFingers > 0)
                {
                    userBlob[0].setting.fingerAuthMode = 0;
                    userBlob[0].fingerObjs = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BS2Fingerprint)) * userInfo.numFingers);

                    IntPtr ptrForUnmanagedMemory = userBlob[0].fingerObjs;

                    // Each fingerprint record is laid out as the finger index byte, a zero size
                    // byte, and then the template four bytes in: the pointer advances by 1, then
                    // 3, then 768. With two fingers, finger 1 is copied from templates[768..1535].
                    for (int i = 0; i < userInfo.numFingers; i++)
                    {
                        byte type = Convert.ToByte(i);
                        byte size = 0;

                        Marshal.WriteByte(ptrForUnmanagedMemory, type);
                        ptrForUnmanagedMemory += 1;
                        Marshal.WriteByte(ptrForUnmanagedMemory, size);
                        ptrForUnmanagedMemory += 3;

                        Marshal.Copy(templates, (i * 768), ptrForUnmanagedMemory, 768);
                        ptrForUnmanagedMemory += 768;
                    }
                }
                else
                {
                    userBlob[0].fingerObjs = IntPtr.Zero;
                }

                if (userInfo.numFaces > 0)
                {
                    userBlob[0].faceObjs = IntPtr.Zero;
                }
                else
                {
                    userBlob[0].faceObjs = IntPtr.Zero;
                }

                // No access group is assigned: the 16-byte group id array is all zeros.
                System.Array.Clear(userBlob[0].accessGroupId, 0, 16);

                BS2ErrorCode result = (BS2ErrorCode)API.BS2_EnrolUser(_sdkContext, deviceID, userBlob, 1, 1);

                // The unmanaged buffers are freed straight after the enrol call and before its
                // result is checked, so they are released whether enrolment succeeded or failed.
                if (userBlob[0].cardObjs != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(userBlob[0].cardObjs);
                }

                if (userBlob[0].fingerObjs != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(userBlob[0].fingerObjs);
                }

                if (userBlob[0].faceObjs != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(userBlob[0].faceObjs);
                }

                // A failing code is logged with its value, then sent through the catch block so
                // the usual SET_USERINFO reporting applies.
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("result API.BS2_EnrolUser : " + result);
                    throw new Exception();
                }

                StartRealTimeReads();
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("PerfomSetUserInfo: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.SET_USERINFO;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Funcao que obtem a informacao de um dado utilizador, neste caso
        /// obtem a informacao das fingers assignadas ao utilizador no equipamento.
        /// </summary>
        /// <param name="dwEnrollNumber">Codigo do utilizador a obter</param>
        /// <returns>DataTable com a informacao do utilizador. Primeiro os atributos e depois as fingers
        /// se existirem no equipamento. Em caso de erro na operacao devolve NULL.</returns>
        public override DataTable GetUserInfo(int dwEnrollNumber)
        {
            try
            {
                // ReadUser goes through BuildAllUserInfoTable, which stops and restarts monitoring
                // on its own. This outer pair brackets the whole read.
                StopRealTimeReads();

                // When BuildAllUserInfoTable fails, it has already raised its own error event and
                // returns null. ReadUser then throws on the null table, so this method also
                // reports GET_USERINFO and returns null.
                DataTable userInfo = this.ReadUser((UInt32)dwEnrollNumber);

                StartRealTimeReads();

                return userInfo;
            }
            catch (Exception ex)
            {
                LogMessage("GetUserInfo: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.GET_USERINFO;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return null;
            }
        }

        /// <summary>
        /// Funcao que constroi o datatable de todos os utilizadores que têm finger strings
        /// e numero de cartao inseridos no relogio de ponto.
        /// </summary>
        /// <param name="getFingerPrints">Indica se queremos as finger strings.</param>
        /// <returns>DataTable com a informacao de todos os utilizadores</returns>
        private DataTable BuildAllUserInfoTable(bool getFingerPrints, bool getFaces)
        {            
            // Fetches the list of user ids, then reads the full records in pages of USER_PAGE_SIZE
            // and adds one row per user. Each row carries the id, PIN, card number and a table of
            // fingerprint templates. Monitoring is paused for the whole read and restarted on both
            // exits.
            try
            {
                StopRealTimeReads();

                DataTable dt_userData = AccessUtils.AccessUtils.GenerateUserInformationTable();
                DataTable dtFingers = new DataTable();

                IntPtr userList = IntPtr.Zero;
                uint userCount = 0;
                // On success the API hands back a native array of user ids in userList. It must be
                // released with BS2_ReleaseObject once the pages have been read.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetUserList(_sdkContext, deviceID, out userList, out userCount, null);
                // A successful call that reports zero users skips the paging and returns the empty
                // table.
                if (result == BS2ErrorCode.BS_SDK_SUCCESS && userCount != 0)
                {
                    IntPtr idPtr = userList;

                    // A single array of USER_PAGE_SIZE blobs is reused for every page. After each
                    // call only its first numUsersToGet entries are meaningful.
                    BS2UserBlob[] users = new BS2UserBlob[USER_PAGE_SIZE];

                    Console.WriteLine("Number of users : ({0}).", userCount);

                    for (UInt32 remainUser = 0; remainUser < userCount; remainUser += USER_PAGE_SIZE)
                    {
                        // remainUser counts the users already fetched, so each page asks for the
                        // rest, capped at 1024. For 2500 users that is 1024, then 1024, then 452.
                        UInt32 numUsersToGet = userCount - remainUser;
                        if (numUsersToGet > USER_PAGE_SIZE)
                            numUsersToGet = USER_PAGE_SIZE;

                        result = (BS2ErrorCode)API.BS2_GetUserInfos(_sdkContext, deviceID, idPtr, numUsersToGet, users);
                        if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                        {
                            for (UInt32 i = 0; i < numUsersToGet; i++)
                            {
                                // Templates are read through the fingerObjs pointer of each
                                // returned blob. The row gets a copy of this table, so each user
                                // keeps its own fingerprint rows.
                                dtFingers = GetUserTemplates(users[i], users[i].user.numFingers);

                                // Every row is given access group 1.
                                int accessGroupID = 1;

                                // The PIN buffer is decoded as ASCII with all NUL characters
                                // removed, so a user without a PIN gets an empty string.
                                string userPassword = Encoding.ASCII.GetString(users[i].pin).TrimEnd('\0');
                                userPassword = userPassword.Replace("\0", string.Empty);

                                String cardNumber = "";

                                try
                                {
                                    // Each card's data bytes are read as one hex number and stored
                                    // as decimal text. With several cards, the last one overwrites
                                    // the earlier ones. Any parse or marshalling failure leaves
                                    // the card number empty instead of failing the whole read.
                                    if (users[i].user.numCards > 0)
                                    {
                                        int structSize = Marshal.SizeOf(typeof(BS2CSNCard));
                                        Type t = typeof(BS2CSNCard);
                                        IntPtr ptrForCardInfo;

                                        ptrForCardInfo = users[i].cardObjs;

                                        for(byte j = 0; j < users[i].user.numCards; j++)
                                        {
                                            BS2CSNCard csnCard = (BS2CSNCard)Marshal.PtrToStructure(ptrForCardInfo, t);
                                            string hexValue = BitConverter.ToString(csnCard.data).Replace("-", "");

                                            cardNumber = long.Parse(hexValue, System.Globalization.NumberStyles.HexNumber).ToString();
                                            ptrForCardInfo += structSize;
                                        }
                                    }
                                }
                                catch
                                {
                                    cardNumber = "";
                                }

                                // The user id is the ASCII text of the 32-byte id field without
                                // its trailing NULs, for example "1234".
                                string userId = Encoding.ASCII.GetString(users[i].user.userID).TrimEnd('\0');

                                // Values are added in the column order of
                                // GenerateUserInformationTable: id, empty string, PIN, 0, true,
                                // card number, fingerprint table, true, group, and two empty
                                // tables.
                                dt_userData.Rows.Add(userId, string.Empty, userPassword, 0, true, cardNumber, dtFingers.Copy(), true, accessGroupID, new DataTable(), new DataTable());
                            }

                            // Each id in the native list occupies a 32-byte slot, so the cursor
                            // moves past the ids just fetched before the next page.
                            idPtr += (int)numUsersToGet * 32;
                        }
                        else
                        {
                            // A failed page releases the id list before throwing, so the native
                            // array is freed on this path too.
                            Console.WriteLine("Got error({0}).", result);
                            API.BS2_ReleaseObject(userList);
                            throw new Exception();
                        }
                    }

                    API.BS2_ReleaseObject(userList);
                }
                else if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("Got error." + result);
                    throw new Exception();
                }

                StartRealTimeReads();
                return dt_userData;
            }
            catch (Exception ex)
            {
                // The catch path restarts monitoring, records GET_USERINFOALL and returns null,
                // which callers such as ReadUser receive.
                LogMessage("BuildAllUserInfoTable: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.GET_USERINFOALL;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return null;

            }
        }

        /// <summary>
        /// Funcao que le a informacao de todos os utilizadores com finger que estao no
        /// aparelho.
        /// </summary>
        /// <returns>DataTable com a informacao de todos os utilizadores</returns>
        public override DataTable GetAllUserInfo()
        {
            // Same as the three-argument overload with fingerprints and faces both requested.
            return BuildAllUserInfoTable(true, true);
        }

        /// <summary>
        /// Reads numberOfFingers BS2Fingerprint structures one after another from the blob's
        /// fingerObjs pointer. It adds one row per finger holding the finger's index, an empty
        /// string, the data length and the data bytes. The loop stops on userBlob.user.numFingers,
        /// the same value the caller passes. Marshalling errors are swallowed, so the table may
        /// hold only the fingers read before the failure.
        /// </summary>
        private DataTable GetUserTemplates(BS2UserBlob userBlob, ushort numberOfFingers)
        {
            DataTable dtFingerPrints = AccessUtils.AccessUtils.GenerateFingerTable();

            try
            {
                if (numberOfFingers > 0)
                {
                    int structSize = Marshal.SizeOf(typeof(BS2Fingerprint));
                    Type t = typeof(BS2Fingerprint);

                    IntPtr ptrForFingerInfo;
                    int indexFinger = 0;
                    byte fingersKnown = 0;

                    ptrForFingerInfo = userBlob.fingerObjs;

                    do
                    {
                        BS2Fingerprint finger = (BS2Fingerprint)Marshal.PtrToStructure(ptrForFingerInfo, t);
                        dtFingerPrints.Rows.Add(indexFinger, string.Empty, finger.data.Length, finger.data);

                        ptrForFingerInfo += structSize;

                        indexFinger++;
                        fingersKnown++;
                    }
                    while (fingersKnown < userBlob.user.numFingers);
                }
            }
            catch
            {
            }

            return dtFingerPrints;
        }

        /// <summary>
        /// Returns the rows of the full user table whose first column equals the decimal text of
        /// ID. For example, 42 matches the id "42" but not "042". Every call reads all users from
        /// the device.
        /// </summary>
        private DataTable ReadUser(UInt32 ID)
        {
            DataTable dt_userData = AccessUtils.AccessUtils.GenerateUserInformationTable();

            foreach (DataRow row in BuildAllUserInfoTable(true, false).Rows)
                if (row[0].ToString() == ID.ToString())
                    dt_userData.ImportRow(row);

            return dt_userData;
        }

        /// <summary>
        /// Funcao que obtem a informacao de todos os utilizadores com fingers e
        /// com o numero do cartao assignados no equipamento.
        /// </summary>
        /// <returns>DataTable com a informacao de todos os utilizadores. Em caso de
        /// erro na operacao devolve NULL.</returns>
        public override DataTable GetAllUserInfo(bool getFingerPrint, bool getFaces, bool getPalm)
        {
            // Reads all users through BuildAllUserInfoTable, passing on the fingerprint and face
            // flags.
            return BuildAllUserInfoTable(getFingerPrint, getFaces);
        }

        /// <summary>
        /// Funcao que le a versao do equipamento.
        /// </summary>
        /// <returns>String com a informacao da versao. Em caso de
        /// erro na operacao devolve string.Empty</returns>
        public override string FirmwareVersion()
        {
            try
            {

                return "";
            }
            catch (Exception ex)
            {
                LogMessage("FirmwareVersion: " + ex.Message, ex);


                _lastError = LastError.FIRMWARE_VERSION;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return string.Empty;
            }
        }

        /// <summary>
        /// Funcao que le todos os movimentos guardados no log do aparelho.
        /// </summary>
        /// <param name="byPeriod">Nao tem utilidade neste caso</param>
        /// <param name="startDate">Nao tem utilidade neste caso</param>
        /// <param name="endDate">Nao tem utilidade neste caso</param>
        /// <returns>Datatable com os movimentos segundo a estrutura de logs onde
        /// fica um log por linha. Caso exista algum erro na leitura, devolve NULL</returns>
        public override DataTable GetGeneralLogData(bool byPeriod, DateTime startDate, DateTime endDate)
        {
            try
            {
                // Reads the stored log in batches of up to 1024 events. Each batch starts after
                // nextLogID. Successful verification and identification events that carry a user
                // id become movement rows. Monitoring is paused during the read.
                StopRealTimeReads();

                Type structType = typeof(BS2Event);
                int structSize = Marshal.SizeOf(structType);
                bool hasNextLog = true;
                // nextLogID starts at 0 and moves to the id of the last event read, so each
                // BS2_GetLog call continues where the previous batch ended.
                uint nextLogID = 0;
                uint numberOfLogs = 1024;
                IntPtr list = IntPtr.Zero;
                uint outNumEventLogs = 0;

                DataTable dtMovimentos = AccessUtils.AccessUtils.GenerateGeneralLogTable();

                while (hasNextLog)
                {
                    // Reset before each call so the pointer from the previous, already released
                    // batch is never reused.
                    list = IntPtr.Zero;

                    BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetLog(_sdkContext, deviceID, nextLogID, numberOfLogs, out list, out outNumEventLogs);

                    if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        Console.WriteLine("Got error({0}).", result);
                        throw new Exception();
                    }

                    // An empty batch has no native list to walk or release.
                    if (outNumEventLogs != 0)
                    {
                        IntPtr ptr_next_log = list;

                        LogMessage("outNumEventLogs: " + outNumEventLogs);

                        for (int i = 0; i < outNumEventLogs; i++)
                        {
                            BS2Event eventLog = (BS2Event)Marshal.PtrToStructure(ptr_next_log, structType);

                            LogMessage("((BS2EventCodeEnum)eventLog.code & BS2EventCodeEnum.MASK): " + ((BS2EventCodeEnum)eventLog.code & BS2EventCodeEnum.MASK));

                            // The event code is masked before matching, so the masked value, not
                            // the raw code, has to equal a case label.
                            switch ((BS2EventCodeEnum)eventLog.code & BS2EventCodeEnum.MASK)
                            {
                                // Door, zone, input and user-management events produce no row.
                                case BS2EventCodeEnum.DOOR_UNLOCKED:
                                case BS2EventCodeEnum.DOOR_LOCKED:
                                case BS2EventCodeEnum.DOOR_OPENED:
                                case BS2EventCodeEnum.DOOR_CLOSED:
                                case BS2EventCodeEnum.DOOR_FORCED_OPEN:
                                case BS2EventCodeEnum.DOOR_HELD_OPEN:
                                case BS2EventCodeEnum.DOOR_FORCED_OPEN_ALARM:
                                case BS2EventCodeEnum.DOOR_FORCED_OPEN_ALARM_CLEAR:
                                case BS2EventCodeEnum.DOOR_HELD_OPEN_ALARM:
                                case BS2EventCodeEnum.DOOR_HELD_OPEN_ALARM_CLEAR:
                                case BS2EventCodeEnum.DOOR_APB_ALARM:
                                case BS2EventCodeEnum.DOOR_APB_ALARM_CLEAR:
                                case BS2EventCodeEnum.ZONE_APB_ALARM:
                                case BS2EventCodeEnum.ZONE_APB_ALARM_CLEAR:
                                case BS2EventCodeEnum.ZONE_TIMED_APB_ALARM:
                                case BS2EventCodeEnum.ZONE_TIMED_APB_ALARM_CLEAR:
                                case BS2EventCodeEnum.ZONE_FIRE_ALARM:
                                case BS2EventCodeEnum.ZONE_FIRE_ALARM_CLEAR:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_VIOLATION:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_START:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_END:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_UNLOCK_START:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_UNLOCK_END:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_ALARM:
                                case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_ALARM_CLEAR:
                                case BS2EventCodeEnum.DEVICE_INPUT_DETECTED:
                                case BS2EventCodeEnum.SUPERVISED_INPUT_SHORT:
                                case BS2EventCodeEnum.SUPERVISED_INPUT_OPEN:
                                case BS2EventCodeEnum.USER_ENROLL_SUCCESS:
                                case BS2EventCodeEnum.USER_ENROLL_FAIL:
                                case BS2EventCodeEnum.USER_UPDATE_SUCCESS:
                                case BS2EventCodeEnum.USER_UPDATE_FAIL:
                                case BS2EventCodeEnum.USER_DELETE_SUCCESS:
                                case BS2EventCodeEnum.USER_DELETE_FAIL:
                                    break;

                                // Successful verifications, identifications and duress events
                                // become movement rows. Failed attempts reach the default branch
                                // and are skipped.
                                case BS2EventCodeEnum.VERIFY_SUCCESS:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_ID_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_ID_FINGER:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_ID_FINGER_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_ID_FACE:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_ID_FACE_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_CARD:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_CARD_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_CARD_FINGER:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_CARD_FINGER_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_CARD_FACE:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_CARD_FACE_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_AOC:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_AOC_PIN:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_AOC_FINGER:
                                case BS2EventCodeEnum.VERIFY_SUCCESS_AOC_FINGER_PIN:
                                case BS2EventCodeEnum.VERIFY_DURESS:
                                case BS2EventCodeEnum.IDENTIFY_SUCCESS:
                                case BS2EventCodeEnum.IDENTIFY_DURESS:

                                    DateTime movTime = Util.ConvertFromUnixTimestamp(eventLog.dateTime);

                                    string userDescription = Encoding.ASCII.GetString(eventLog.userID).TrimEnd('\0');

                                    // Events without a user id produce no row.
                                    if (userDescription.Length > 0)
                                    {
                                        // Each row holds the user id, three zeros, the event time,
                                        // "-1" and -1, in the column order of
                                        // GenerateGeneralLogTable.
                                        dtMovimentos.Rows.Add(userDescription, 0, 0, 0, movTime, "-1", -1);
                                    }

                                    break;

                                default:
                                    break;
                            }

                            ptr_next_log += structSize;
                            // Remembering the last id read here is what lets the next BS2_GetLog
                            // call resume after it.
                            nextLogID = eventLog.id;
                        }

                        // The batch is released once every event in it has been copied into a
                        // managed structure.
                        API.BS2_ReleaseObject(list);
                    }

                    // A short batch marks the end of the log. 2100 events come back as 1024, 1024
                    // and 52, and the loop stops after the third call. Exactly 2048 events need a
                    // third call that returns 0.
                    if (outNumEventLogs < numberOfLogs)
                    {
                        break;
                    }
                }
                StartRealTimeReads();
                return dtMovimentos;
            }
            catch (Exception ex)
            {
                // The catch path restarts monitoring, records GENERAL_LOG and returns null.
                StartRealTimeReads();
                LogMessage("Error Getting all movs from dev : " + _name, ex);


                _lastError = LastError.GENERAL_LOG;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return null;
            }
        }

        /// <summary>
        /// Registers RealtimeLogReceived as the live log callback. The delegate is kept in
        /// cbOnLogReceived so it stays reachable while native code holds it. An API error code is
        /// only logged and true is still returned; only an exception gives false.
        /// </summary>
        public override bool StartRealTimeReads()
        {
            try
            {
                cbOnLogReceived = new API.OnLogReceived(RealtimeLogReceived);
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_StartMonitoringLog(_sdkContext, deviceID, cbOnLogReceived);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("Got error: " + result);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("StartRealTimeReads: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        /// <summary>
        /// Runs on each live event the API delivers. The event code is masked the same way
        /// GetGeneralLogData does, but verification and identification events, including failures,
        /// raise UserVerify instead of filling a table. The unmasked code is passed as the access
        /// code and param as a BS2TNAKeyEnum value. The user id text goes through Convert.ToInt32,
        /// so it must be numeric.
        /// </summary>
        void RealtimeLogReceived(UInt32 deviceID, IntPtr log)
        {
            // A zero pointer from the API is ignored.
            if (log != IntPtr.Zero)
            {
                BS2Event eventLog = (BS2Event)Marshal.PtrToStructure(log, typeof(BS2Event));

                BS2TNAKeyEnum auxFuncKey = (BS2TNAKeyEnum)eventLog.param;
                BS2EventCodeEnum accessCode = (BS2EventCodeEnum)eventLog.code;

                switch ((BS2EventCodeEnum)eventLog.code & BS2EventCodeEnum.MASK)
                {
                    case BS2EventCodeEnum.DOOR_UNLOCKED:
                    case BS2EventCodeEnum.DOOR_LOCKED:
                    case BS2EventCodeEnum.DOOR_OPENED:
                    case BS2EventCodeEnum.DOOR_CLOSED:
                    case BS2EventCodeEnum.DOOR_FORCED_OPEN:
                    case BS2EventCodeEnum.DOOR_HELD_OPEN:
                    case BS2EventCodeEnum.DOOR_FORCED_OPEN_ALARM:
                    case BS2EventCodeEnum.DOOR_FORCED_OPEN_ALARM_CLEAR:
                    case BS2EventCodeEnum.DOOR_HELD_OPEN_ALARM:
                    case BS2EventCodeEnum.DOOR_HELD_OPEN_ALARM_CLEAR:
                    case BS2EventCodeEnum.DOOR_APB_ALARM:
                    case BS2EventCodeEnum.DOOR_APB_ALARM_CLEAR:
                    case BS2EventCodeEnum.ZONE_APB_ALARM:
                    case BS2EventCodeEnum.ZONE_APB_ALARM_CLEAR:
                    case BS2EventCodeEnum.ZONE_TIMED_APB_ALARM:
                    case BS2EventCodeEnum.ZONE_TIMED_APB_ALARM_CLEAR:
                    case BS2EventCodeEnum.ZONE_FIRE_ALARM:
                    case BS2EventCodeEnum.ZONE_FIRE_ALARM_CLEAR:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_VIOLATION:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_START:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_END:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_UNLOCK_START:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_UNLOCK_END:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_ALARM:
                    case BS2EventCodeEnum.ZONE_SCHEDULED_LOCK_ALARM_CLEAR:
                    case BS2EventCodeEnum.DEVICE_INPUT_DETECTED:
                    case BS2EventCodeEnum.SUPERVISED_INPUT_SHORT:
                    case BS2EventCodeEnum.SUPERVISED_INPUT_OPEN:
                    case BS2EventCodeEnum.USER_ENROLL_SUCCESS:
                    case BS2EventCodeEnum.USER_ENROLL_FAIL:
                    case BS2EventCodeEnum.USER_UPDATE_SUCCESS:
                    case BS2EventCodeEnum.USER_UPDATE_FAIL:
                    case BS2EventCodeEnum.USER_DELETE_SUCCESS:
                    case BS2EventCodeEnum.USER_DELETE_FAIL:
                        break;

                    case BS2EventCodeEnum.VERIFY_SUCCESS:
                    case BS2EventCodeEnum.VERIFY_FAIL:
                    case BS2EventCodeEnum.VERIFY_DURESS:
                    case BS2EventCodeEnum.IDENTIFY_SUCCESS:
                    case BS2EventCodeEnum.IDENTIFY_FAIL:
                    case BS2EventCodeEnum.IDENTIFY_DURESS:


                        // The event time is converted from its Unix timestamp for the UserVerify
                        // arguments.
                        DateTime movTime = Util.ConvertFromUnixTimestamp(eventLog.dateTime);

                        string userId = Encoding.ASCII.GetString(eventLog.userID).TrimEnd('\0');

                        if (userId.Length > 0)
                        {
                            UserVerify(this, new DeviceConnVerifyEventArgs(_idDevice, _name, _ip, Convert.ToInt32(userId), Convert.ToInt32(accessCode), movTime, 1, "-1", "-1", Convert.ToInt32(auxFuncKey), -1));
                        }

                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Stops live monitoring and then drops the callback delegate. As in the start method, an
        /// API error is only logged and true is returned. Most device operations call this before
        /// their API work and StartRealTimeReads after it.
        /// </summary>
        public override bool StopRealTimeReads()
        {
            try
            {
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_StopMonitoringLog(_sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("Got error: " + result);
                }

                cbOnLogReceived = null;

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("StopRealTimeReads: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));
                return false;
            }
        }

        public override bool UnlockDoor(int delay, int doorNumber)
        {
            return true;
        }

        public override bool SetTZInfo(int timeZoneNumber, Hashtable weekTimeZone)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("SetTZInfo: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.SET_TIME_ZONE_INFO;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool SetGroupTZ(int groupId, ArrayList timeZoneIds)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("SetGroupTZ: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.SET_TIME_ZONE_INFO;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool SetUserGroup(int enrollNumber, string idGroup, int userGroup)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("SetUserGroup: " + ex.Message, ex);

                StartRealTimeReads();

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool ReadCard()
        {
            try
            {

                return true;
            }
            catch (Exception ex)
            {
                StartRealTimeReads();

                LogMessage("Read card error!!", ex);

                _lastError = LastError.READ_CARD;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Pauses monitoring, waits for a card with BS2_ScanCard and returns it as "number;0". The
        /// number is the last four bytes of the card data read as an unsigned 32-bit value, so data
        /// ending in 00 1A 2B 3C gives "1715004;0". Any failure restarts monitoring, records
        /// READ_CARD and returns an empty string.
        /// </summary>
        public override string ReadCardWithReturn()
        {
            try
            {
                StopRealTimeReads();

                UInt32 cardIDNumber = 0;
                int result = 0;

                BS2ErrorCode resultCard;

                // Stored in a field so the prompt delegate stays reachable while BS2_ScanCard may
                // call it.
                cbCardOnReadyToScan = new API.OnReadyToScan(ReadyToScanForCard);

                LogMessage("Trying to scan card.");

                BS2Card newCardInfo;
                resultCard = (BS2ErrorCode)API.BS2_ScanCard(_sdkContext, deviceID, out newCardInfo, cbCardOnReadyToScan);

                if (resultCard != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception("Error API.BS2_ScanCard : " + resultCard);
                }

                // The card union is reinterpreted as a CSN card to reach its data bytes.
                BS2CSNCard entry = Util.ConvertTo<BS2CSNCard>(newCardInfo.cardUnion);

                string hexValue = BitConverter.ToString(entry.data).Replace("-", ""); 
                // Only the last 8 hex digits are kept, so any higher bytes of a longer card number
                // are dropped.
                hexValue = hexValue.Substring(hexValue.Length - 8, 8);
                cardIDNumber = (UInt32)long.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);

                StartRealTimeReads();
                return cardIDNumber + ";" + result;
            }
            catch (Exception ex)
            {
                StartRealTimeReads();

                LogMessage("Read card error!!", ex);

                _lastError = LastError.READ_CARD;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return "";
            }
        }

        /// <summary>
        /// Prompt callback for BS2_ScanCard. It writes a message to the console and does nothing
        /// else.
        /// </summary>
        private void ReadyToScanForCard(UInt32 deviceID, UInt32 sequence)
        {
            Console.WriteLine("Place your card on the device.");
        }

        public override string ReadFingerPrint()
        {
            try
            {

                // Every call takes the catch path: it records LOGIN_FAILED, raises the error event
                // and returns an empty string.
                throw new Exception();

            }
            catch (Exception ex)
            {
                LogMessage("ReadFingerPrint: " + ex.Message, ex);

                _lastError = LastError.LOGIN_FAILED;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return string.Empty;
            }
        } 

        public override DataTable ReadFingerPrintZKUSBv10()
        {
            try
            {
                // Every call takes the catch path and returns an empty DataTable rather than null,
                // without logging a message.
                throw new Exception();
            }
            catch (Exception)
            {
                
                _lastError = LastError.LOGIN_FAILED;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));
                
                return new DataTable();
            }
        }

        public override bool SwitchRelay(string idDevice, int doorNumber, bool activate)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("SwitchRelay: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));


                return false;
            }
        }

        public override bool SetAccessPeriodOfTime(DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3)
        {
            try
            {
                // Every call takes the catch path, recording CONNECT_COM_CONFIG_ERROR and
                // returning false.
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("SetAccessPeriodOfTime: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool Beep(int delayMS)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("Beep: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool PlaySound(int index)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("PlaySound: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool ClearLCD()
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("ClearLCD: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool WriteToLCD(int row, int col, string text)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("WriteToLCD: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override string ProductCode()
        {
            try
            {
                // Every call takes the catch path and returns null after the error report.
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("ProductCode: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return null;
            }
        }

        /// <summary>
        /// Removes one user by id. The decimal text of dwEnrollnumber is zero-padded to 32 bytes,
        /// the same id layout PerformSetUserInfo writes, and copied into an unmanaged buffer for
        /// BS2_RemoveUser. The buffer is freed before the result is checked. Monitoring is left
        /// running. A failure raises ErrorConnectingDevice with its own message instead of setting
        /// _lastError.
        /// </summary>
        public override bool DeleteEnrollData(int dwEnrollnumber, int dwBackupNumber)
        {
            byte[] userId = new byte[32];
            byte[] enrollBytes = Encoding.UTF8.GetBytes(dwEnrollnumber.ToString());
            IntPtr buffer = Marshal.AllocHGlobal(32);
            System.Array.Clear(userId, 0, 32);
            System.Array.Copy(enrollBytes, userId, enrollBytes.Length);

            Marshal.Copy(userId, 0, buffer, 32);

            BS2ErrorCode result = (BS2ErrorCode)API.BS2_RemoveUser(_sdkContext, deviceID, buffer, 1);
            Marshal.FreeHGlobal(buffer);

            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
            {
                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, "Nao foi possivel apagar o utilizador " + dwEnrollnumber));
                return false;
            }

            return true;
        }

        public override int GetDeviceStatus(int dwInfo)
        {
            try
            {
                // Every call takes the catch path and returns -1 after the error report.
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("GetDeviceStatus: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return -1;
            }
        }

        public override DataTable GetEnrollDataStr(int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber)
        {
            try
            {
                // Every call takes the catch path and returns null after the error report.
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("GetEnrollDataStr: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return null;
            }
        }

        public override bool SetUserInfo(int dwEnrollNumber, string name, string password, int privilege, bool enabled, string RFIDCardnumber,
            string startTime, string endTime)
        {
            return true;
        }

        public override bool SetUserInfo(int dwEnrollNumber, string name, string password, int privilege, bool enabled, string RFIDCardnumber,
            bool hasAccess, string group, string startTime, string endTime)
        {
            return true;
        }

        public override bool StartIdentifyMode()
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("StartIdentifyMode: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));


                return false;
            }
        }

        public override bool StartEnroll(int userId, int fingerID)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Suprema BionEntry:  StartEnroll  ", ex);

                _lastError = LastError.SET_ENROLL_DATA;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Captures a fingerprint template on the terminal. It reads the configured template
        /// format, collects NUMBER_OF_SCANS good scans into one BS2Fingerprint, runs
        /// BS2_VerifyFingerprint on it and returns its data bytes. API errors give an empty array;
        /// an exception gives null.
        /// </summary>
        public override byte[] StartEnrollWithReturn(int userId, int fingerID)
        {
            try
            {
                BS2FingerprintTemplateFormatEnum templateFormat = BS2FingerprintTemplateFormatEnum.FORMAT_SUPREMA;
                _templateFinal = new Byte[TEMPLATE_SIZE * 2];

                BS2FingerprintConfig fpConfig;
                // The device's template format is read first so the scans produce templates in
                // that format. If it cannot be read, an empty array is returned.
                BS2ErrorCode cmdResult = (BS2ErrorCode)API.BS2_GetFingerprintConfig(_sdkContext, deviceID, out fpConfig);
                if (cmdResult != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("Got error, " + cmdResult);
                    _templateFinal = new Byte[0];
                    return _templateFinal;
                }

                templateFormat = (BS2FingerprintTemplateFormatEnum)fpConfig.templateFormat;

                BS2Fingerprint templateEx = Util.AllocateStructure<BS2Fingerprint>();

                // numOfFPScan advances only on success, so it is also the scan index passed to the
                // API, first 0 and then 1. Low-quality captures repeat the same index with no
                // retry limit; any other error ends the method with an empty array.
                for (UInt32 numOfFPScan = 0; numOfFPScan < NUMBER_OF_SCANS; )
                {
                    LogMessage("Trying to scan finger.");

                    cmdResult = (BS2ErrorCode)API.BS2_ScanFingerprint(_sdkContext, deviceID, ref templateEx, numOfFPScan, 40, (byte)templateFormat, cbFingerOnReadyToScan);
                    if (cmdResult != BS2ErrorCode.BS_SDK_SUCCESS)
                    {
                        if ((cmdResult == BS2ErrorCode.BS_SDK_ERROR_EXTRACTION_LOW_QUALITY) || (cmdResult == BS2ErrorCode.BS_SDK_ERROR_CAPTURE_LOW_QUALITY))
                        {
                            LogMessage("Bad fingerprint quality. Try again");
                        }
                        else
                        {
                            LogMessage("Got error, " + cmdResult);
                            _templateFinal = new Byte[0];
                            return _templateFinal;
                        }
                    }
                    else
                    {
                        numOfFPScan++;
                    }
                }

                // BS2_VerifyFingerprint must succeed for the scanned template before its data is
                // returned. A failure gives an empty array.
                cmdResult = (BS2ErrorCode)API.BS2_VerifyFingerprint(_sdkContext, deviceID, ref templateEx);
                if (cmdResult != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    LogMessage("Error getting fingerprint");
                    _templateFinal = new byte[0];
                    return _templateFinal;
                }

                // The template data is returned and also kept in _templateFinal.
                _templateFinal = templateEx.data;
                return _templateFinal;
            }
            catch (Exception ex)
            {
                // An exception gives null, while the API error paths above give an empty array, so
                // callers can tell the two cases apart.
                LogMessage("Suprema Biolite:  StartEnroll  ", ex);

                _lastError = LastError.SET_ENROLL_DATA;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return null;
            }
        }

        public override bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege,
            string dwEnrollData, int dwPassword)
        {
            try
            {
                return true;
            }
            catch (Exception ex)
            {
                LogMessage("SetEnrollData: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes)
        {
            return false;
        }

        public override bool SetFace(int machineNumber, int dwEnrollNumber, int faceIndex, string strFaceData, int length)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("SetFace: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool Restart()
        {
            try
            {
                // Reboots the terminal addressed by deviceID. Live monitoring is not stopped
                // first.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_RebootDevice(_sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Restart: " + ex.Message, ex);

                _lastError = LastError.CLEAR_LOG;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override void SetCardNumber(int index, uint cardNumber)
        {
            try
            {
                // Every call takes the catch path and reports CONNECT_COM_CONFIG_ERROR. There is
                // no return value.
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("SetCarNumber: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));
            }
        }

        public override bool RefreshData()
        {
            return false;
        }

        public override bool ReleaseMovimentsOnBuffer()
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("ReleaseMovimentsOnBuffer: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool RemoveIDFromHashTable(string key)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("RemoveIDFromHashTable: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool CancelOperation()
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("CancelOperation: " + ex.Message, ex);

                _lastError = LastError.CANCEL_OPERATION;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool ClearAdministrators()
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("ClearAdministrators: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override int GetDeviceInfo(int dwInfo)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("GetDeviceInfo: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));


                return -1;
            }
        }

        public override bool SetUserTZ(int enrollNumber, ArrayList timeZoneIds)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("SetUserTZ: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool EnableUser(int enrollNumber, bool enable)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("EnableUser: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override DataTable GetNewRecords()
        {
            try
            {
                // After the error report, the catch path returns the full device log from
                // GetGeneralLogData, so every call reads all stored events again.
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("GetNewRecords: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return GetGeneralLogData(false, DateTime.Now, DateTime.Now);
            }
        }

        public override bool Restart(string idDevice)
        {
            try
            {
                // Same reboot as Restart(); the deviceID field, not the idDevice argument, decides
                // which terminal is rebooted.
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_RebootDevice(_sdkContext, deviceID);
                if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    throw new Exception();
                }

                return true;
            }
            catch (Exception ex)
            {
                LogMessage("Restart: " + ex.Message, ex);

                _lastError = LastError.CLEAR_LOG;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool UnlockDoor(string idDevice, int delay, int doorNumber, bool manualClosing)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("UnlockDoor: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool SetTimeZone(string idTimeZone, int Sun1, int Sun2, int Sun3, int Mon1, int Mon2, int Mon3, int Tue1, int Tue2, int Tue3, int Wed1, int Wed2, int Wed3, int Thu1, int Thu2, int Thu3, int Fri1, int Fri2, int Fri3, int Sat1, int Sat2, int Sat3,
            int Hol1Time1, int Hol1Time2, int Hol1Time3, int Hol2Time1, int Hol2Time2, int Hol2Time3, int Hol3Time1, int Hol3Time2, int Hol3Time3)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("SetTimeZone: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool SetUserAuthorize(string idEmployee, string idTimeZone, int AuthorizeDoorId)
        {
            try
            {
                throw new Exception();
            }
            catch (Exception ex)
            {
                LogMessage("SetUserAuthorize: " + ex.Message, ex);

                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool SetInBioConfigurations(string door1Name, string door2Name, string door3Name, string door4Name,
            int door1LockDuration, int door2LockDuration, int door3LockDuration, int door4LockDuration,
            int door1PunchTime, int door2PunchTime, int door3PunchTime, int door4PunchTime,
            string door1Sensor, string door2Sensor, string door3Sensor, string door4Sensor,
            int door1StatusDelay, int door2StatusDelay, int door3StatusDelay, int door4StatusDelay,
            bool door1Lock, bool door2Lock, bool door3Lock, bool door4Lock)
        {
            // Throws NotSupportedException directly. Unlike most members here, it neither logs nor
            // raises ErrorConnectingDevice, so callers must catch the exception.
            throw new NotSupportedException();
        }

        public override string getDoorName()
        {
            throw new NotSupportedException();
        }

        public override DataTable GetAllUserInfoInbioDoors(bool getFingerPrints, int doorsInBio)
        {
            throw new NotSupportedException();
        }

        public override bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes, int versionFingerPrint)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.LOGIN_FAILED;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        /// <summary>
        /// Like the other work-code and device-parameter members below, this throws
        /// NotSupportedException without any error reporting.
        /// </summary>
        public override string getWorkCode(string workCodeId)
        {
            throw new NotSupportedException();
        }

        public override string setWorkCode(string workCodeId, string workCodeName)
        {
            throw new NotSupportedException();
        }

        public override string deleteWorkCode(string workCodeId)
        {
            throw new NotSupportedException();
        }

        public override bool setInbioParameters(string value)
        {
            throw new NotSupportedException();
        }

        public override bool setInbioEvents(string value)
        {
            throw new NotSupportedException();
        }

        public override bool deleteInbioEvents(string value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// In server mode (_supremaMode 1) the check is handed to the SupremaServer instance, whose
        /// service is started first if it is not running. In the other mode a BS2_GetDeviceTime
        /// round trip serves as the liveness probe, and any non-success code means not connected.
        /// </summary>
        public override bool CheckConnection()
        {
            if(this._supremaMode == 1) // Biostar mode - Server
            {
                if (!this._supremaServer.startServer)
                    this._supremaServer.startService();
                return this._supremaServer.checkConnect(this._ip);
            } else {
                UInt32 currentTime = 0;
                BS2ErrorCode result = (BS2ErrorCode)API.BS2_GetDeviceTime(_sdkContext, deviceID, out currentTime);
                if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                {
                    return true;
                }
                return false;
            }
        }

        public override string ReadTag()
        {
            try
            {
                // Every call takes the catch path and returns an empty string without logging.
                throw new Exception();
            }
            catch (Exception)
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return "";
            }
        }

        public override bool WriteTag(string tagNumber)
        {
            try
            {
                // Every call takes the catch path, records CONNECT_COM_CONFIG_ERROR and returns
                // false.
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override string ReadSystemInfo()
        {
            try
            {
                return "";
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return "";
            }
        }

        public override string ReadConfig()
        {
            try
            {
                return "";
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return "";
            }
        }

        public override bool SetConfigurations(bool dhcp, bool useServer, bool syncTime, string ipAddress, string gateway, string subnetMask, string serverIP, string port)
        {
            try
            {
                return true;
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4, string group5)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool deleteInbioMultiCard(string index, string group)
        {
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return true;
            }
        }

        public override bool SetPalm(int machineNumber, int dwEnrollNumber, int index, string template)
        {
            try
            {
                // Every call takes the catch path and returns false after the error report.
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

        public override bool InbioData(int type, string tableName, string data, string filter, string options, out string strResult)
        {
            // strResult is set before the try block so the out parameter is assigned on every
            // path, and it stays empty.
            strResult = "";
            try
            {
                throw new Exception();
            }
            catch
            {
                _lastError = LastError.CONNECT_COM_CONFIG_ERROR;
                _lastErrorString = GetStringFromLastError();

                ErrorConnectingDevice(this, new DeviceConnErrorEventArgs(_idDevice, _name, _ip, DateTime.Now, _lastErrorString));

                return false;
            }
        }

    }
}
