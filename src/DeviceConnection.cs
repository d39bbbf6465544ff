/*
 * Declares the shared contract for device connectors: the enums used for error and device-type
 * state, the two EventArgs types that events carry, and the abstract DeviceConnection base. A
 * subclass passes its configuration through the protected constructor into protected fields and
 * implements every abstract operation. It records failures in _lastError and fires the public
 * events through the protected raisers, which run subscribers' handlers synchronously on the
 * calling thread. The SDK context fields are static, so every connector instance in the process
 * shares one context and one initialization flag.
 */
using System;
using System.Collections;
using System.Data;

namespace DeviceConnections
{
    #region enums

    /// <summary>
    /// Erros que um conector de aparelho pode registar em _lastError.
    /// </summary>
    public enum LastError
    {
        /// <summary>
        /// GetStringFromLastError returns the member name through ToString, so renaming a member
        /// changes the error text callers see; because CANCEL_OPERATION has value 0, it is also
        /// what a never-assigned _lastError holds.
        /// </summary>
        CANCEL_OPERATION,
        CLEAR_ALL_DATA,
        CLEAR_LOG,
        CONNECT_COM_CONFIG_ERROR,
        DISCONNECT_ERROR,
        ENABLE_DEVICE_ERROR,
        FIRMWARE_VERSION,
        GENERAL_LOG,
        GET_USERINFO,
        GET_USERINFOALL,
        LOGIN_FAILED,
        READ_CARD,
        SET_DEVICE_TIME,
        SET_ENROLL_DATA,
        SET_TIME_ZONE_INFO,
        SET_USERINFO
    }

    /// <summary>
    /// Tipos de aparelho de assiduidade.
    /// </summary>
    public enum TimeTrackDevicesType
    {
        /// <summary>
        /// With one member of value 0, a field of this type that is never assigned already reads
        /// SupremaFirmware2, as _timeTrackDeviceType does until a subclass sets it.
        /// </summary>
        SupremaFirmware2
    }

    /// <summary>
    /// Tipos de aparelho.
    /// </summary>
    public enum DevicesType
    {
        /// <summary>
        /// Same single-member layout as TimeTrackDevicesType, but the two enums are separate types,
        /// so a value of one needs an explicit cast to be used as the other.
        /// </summary>
        SupremaFirmware2
    }

    #endregion

    #region event args

    /// <summary>
    /// Dados de um erro de ligacao ou de operacao num aparelho.
    /// </summary>
    public class DeviceConnErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Only this constructor assigns the properties, so an instance is fixed after creation; no
        /// argument is checked, so null strings pass straight through to handlers.
        /// </summary>
        public DeviceConnErrorEventArgs(string idDevice, string name, string ip, DateTime date, string error)
        {
            IdDevice = idDevice;
            Name = name;
            Ip = ip;
            Date = date;
            Error = error;
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public string Ip { get; private set; }
        public DateTime Date { get; private set; }
        public string Error { get; private set; }
    }

    /// <summary>
    /// Dados de uma verificacao de utilizador recebida em tempo real.
    /// </summary>
    public class DeviceConnVerifyEventArgs : EventArgs
    {
        /// <summary>
        /// Arguments are stored in the order given; EnrollNumber is an int while WorkCode and
        /// CardNumber stay strings, so a handler gets the card as text exactly as the raising
        /// connector built it.
        /// </summary>
        public DeviceConnVerifyEventArgs(string idDevice, string name, string ip, int enrollNumber, int eventCode,
            DateTime dateTime, int verifyMode, string workCode, string cardNumber, int functionKey, int doorNumber)
        {
            IdDevice = idDevice;
            Name = name;
            Ip = ip;
            EnrollNumber = enrollNumber;
            EventCode = eventCode;
            DateTime = dateTime;
            VerifyMode = verifyMode;
            WorkCode = workCode;
            CardNumber = cardNumber;
            FunctionKey = functionKey;
            DoorNumber = doorNumber;
        }

        public string IdDevice { get; private set; }
        public string Name { get; private set; }
        public string Ip { get; private set; }
        public int EnrollNumber { get; private set; }
        public int EventCode { get; private set; }
        public DateTime DateTime { get; private set; }
        public int VerifyMode { get; private set; }
        public string WorkCode { get; private set; }
        public string CardNumber { get; private set; }
        public int FunctionKey { get; private set; }
        public int DoorNumber { get; private set; }
    }

    #endregion

    /// <summary>
    /// Classe base dos conectores de aparelhos: guarda a configuracao do aparelho,
    /// publica os eventos para o programa e declara as operacoes de cada conector.
    /// </summary>
    public abstract class DeviceConnection
    {
        #region protected attributes

        /// <summary>
        /// Each field below is copied unchanged from the constructor argument of the same name;
        /// within this class only _name is read, by LogMessage, and the rest serve subclasses,
        /// which may also reassign them since they are protected.
        /// </summary>
        protected string _idDevice;
        protected string _name;
        protected string _location;
        protected uint _serialNumber;
        protected string _ip;
        protected int _port;
        protected int _intervalRealTime;
        protected int _supremaMode;
        protected SupremaServer.SupremaServer _supremaServer;
        protected bool _timeDevice;
        protected bool _accessDevice;
        protected bool _deleteMovimentsAfterImport;
        protected bool _isIntegrated;
        protected bool _needCardConversion;
        protected bool _needSentTwoCards;
        protected int _numberToAddTwoCards;

        /// <summary>
        /// Not set by the constructor, so they start at their defaults: _connected false,
        /// _lastError CANCEL_OPERATION (value 0) and _lastErrorString null, until a subclass
        /// assigns them.
        /// </summary>
        protected TimeTrackDevicesType _timeTrackDeviceType;
        protected DevicesType _deviceType;
        protected bool _connected;
        protected LastError _lastError;
        protected string _lastErrorString;

        // Um unico contexto do SDK serve todos os conectores do processo
        protected static IntPtr _sdkContext = IntPtr.Zero;
        /// <summary>
        /// Static like _sdkContext: once any connector sets it, every other instance in the process
        /// sees the same value, and nothing in this class resets it.
        /// </summary>
        protected static bool _supremaInitSDKv2 = false;

        #endregion

        #region events

        /// <summary>
        /// The payload of the two string events is whatever device id the subclass passes to the
        /// raiser; subscribers attach from outside, as the example program does for all four.
        /// </summary>
        public event EventHandler<string> OnConnectedDevice;
        public event EventHandler<string> OnDisconnectedDevice;
        public event EventHandler<DeviceConnErrorEventArgs> OnErrorConnectingDevice;
        public event EventHandler<DeviceConnVerifyEventArgs> OnUserVerify;

        #endregion

        #region constructor

        /// <summary>
        /// Only stores the arguments: it opens no connection, touches no SDK state and validates
        /// nothing, so a connector does nothing until a subclass method such as ConnectEthernet is
        /// called.
        /// </summary>
        protected DeviceConnection(string idDevice, string name, string location,
            uint serialNumber, string ip, int port, int intervalRealTime, int supremaMode,
            SupremaServer.SupremaServer supremaServer, bool timeDevice, bool accessDevice,
            bool deleteMovimentsAfterImport, bool isIntegrated, bool needCardConversion,
            bool needSentTwoCards, int numberToAddTwoCards)
        {
            _idDevice = idDevice;
            _name = name;
            _location = location;
            _serialNumber = serialNumber;
            _ip = ip;
            _port = port;
            _intervalRealTime = intervalRealTime;
            _supremaMode = supremaMode;
            _supremaServer = supremaServer;
            _timeDevice = timeDevice;
            _accessDevice = accessDevice;
            _deleteMovimentsAfterImport = deleteMovimentsAfterImport;
            _isIntegrated = isIntegrated;
            _needCardConversion = needCardConversion;
            _needSentTwoCards = needSentTwoCards;
            _numberToAddTwoCards = numberToAddTwoCards;
        }

        #endregion

        #region event raisers

        /// <summary>
        /// The null-conditional Invoke makes raising with no subscribers a no-op; with subscribers,
        /// each handler runs before this returns, and an exception thrown by a handler propagates
        /// into the connector method that raised it. The sender is whatever the caller passes, not
        /// necessarily this.
        /// </summary>
        protected void ConnectedDevice(object sender, string idDevice)
        {
            OnConnectedDevice?.Invoke(sender, idDevice);
        }

        protected void DisconnectedDevice(object sender, string idDevice)
        {
            OnDisconnectedDevice?.Invoke(sender, idDevice);
        }

        protected void ErrorConnectingDevice(object sender, DeviceConnErrorEventArgs e)
        {
            OnErrorConnectingDevice?.Invoke(sender, e);
        }

        /// <summary>
        /// Same pattern as the other raisers, so a slow OnUserVerify handler delays the connector
        /// code that reports the verification.
        /// </summary>
        protected void UserVerify(object sender, DeviceConnVerifyEventArgs e)
        {
            OnUserVerify?.Invoke(sender, e);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Writes to the console with the device name as prefix; a null _name concatenates as
        /// empty, giving "[] message".
        /// </summary>
        protected void LogMessage(string message)
        {
            Console.WriteLine("[" + _name + "] " + message);
        }

        /// <summary>
        /// Appends only ex.Message, without the stack trace or inner exceptions, and dereferences
        /// ex with no null check, so ex must not be null.
        /// </summary>
        protected void LogMessage(string message, Exception ex)
        {
            Console.WriteLine("[" + _name + "] " + message + " | " + ex.Message);
        }

        /// <summary>
        /// Devolve o texto do ultimo erro registado.
        /// </summary>
        protected string GetStringFromLastError()
        {
            // Gives the enum member name, not _lastErrorString; for example, after a subclass sets
            // _lastError = LastError.LOGIN_FAILED this returns "LOGIN_FAILED", and before any
            // assignment it returns "CANCEL_OPERATION".
            return _lastError.ToString();
        }

        #endregion

        #region device operations

        /// <summary>
        /// Every concrete connector must override each abstract member below, even those its
        /// hardware lacks; several names are overloaded, so the parameter list decides which body
        /// runs, for example GetAllUserInfo() versus GetAllUserInfo(bool, bool, bool).
        /// </summary>
        public abstract bool InitSDK();
        public abstract bool ConnectEthernet();
        public abstract bool ConnectCOM();
        public abstract bool Disconnect();
        public abstract bool EnableDevice(bool enable);
        public abstract bool ClearLog(bool byPeriod, DateTime startDate, DateTime endDate);
        public abstract bool ClearAllData();
        public abstract bool SetDeviceTime(int timeZoneGMT);
        /// <summary>
        /// This 10-argument form and the 11-argument one after it differ only by scheduleGroup
        /// before faceTemplates; the example program's calls, with null as the tenth argument, bind
        /// to this one.
        /// </summary>
        public abstract bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, Byte[] templates, int cardCustomID, byte[] faceTemplates);
        public abstract bool SetCompleteUserInfo(int enrollNumber, string name, int password, bool enabled, int privilege, UInt32 RFIDCardnumber, int numberOfFingers, Byte[] templates, int cardCustomID, int scheduleGroup, byte[] faceTemplates);
        public abstract DataTable GetUserInfo(int dwEnrollNumber);
        public abstract DataTable GetAllUserInfo();
        public abstract DataTable GetAllUserInfo(bool getFingerPrint, bool getFaces, bool getPalm);
        public abstract string FirmwareVersion();
        public abstract DataTable GetGeneralLogData(bool byPeriod, DateTime startDate, DateTime endDate);
        public abstract bool StartRealTimeReads();
        public abstract bool StopRealTimeReads();
        public abstract bool UnlockDoor(int delay, int doorNumber);
        public abstract bool SetTZInfo(int timeZoneNumber, Hashtable weekTimeZone);
        public abstract bool SetGroupTZ(int groupId, ArrayList timeZoneIds);
        public abstract bool SetUserGroup(int enrollNumber, string idGroup, int userGroup);
        public abstract bool ReadCard();
        public abstract string ReadCardWithReturn();
        public abstract string ReadFingerPrint();
        public abstract DataTable ReadFingerPrintZKUSBv10();
        public abstract bool SwitchRelay(string idDevice, int doorNumber, bool activate);
        public abstract bool SetAccessPeriodOfTime(DateTime startTime1, DateTime stopTime1, DateTime startTime2, DateTime stopTime2, DateTime startTime3, DateTime stopTime3);
        public abstract bool Beep(int delayMS);
        public abstract bool PlaySound(int index);
        public abstract bool ClearLCD();
        public abstract bool WriteToLCD(int row, int col, string text);
        public abstract string ProductCode();
        public abstract bool DeleteEnrollData(int dwEnrollnumber, int dwBackupNumber);
        public abstract int GetDeviceStatus(int dwInfo);
        public abstract DataTable GetEnrollDataStr(int dwEnrollNumber, int dwEMachineNumber, int dwBackupNumber);
        public abstract bool SetUserInfo(int dwEnrollNumber, string name, string password, int privilege, bool enabled, string RFIDCardnumber, string startTime, string endTime);
        public abstract bool SetUserInfo(int dwEnrollNumber, string name, string password, int privilege, bool enabled, string RFIDCardnumber, bool hasAccess, string group, string startTime, string endTime);
        public abstract bool StartIdentifyMode();
        public abstract bool StartEnroll(int userId, int fingerID);
        public abstract byte[] StartEnrollWithReturn(int userId, int fingerID);
        /// <summary>
        /// There are three SetEnrollData overloads, adding templateBytes here and
        /// versionFingerPrint further down; a call with five arguments reaches only this one.
        /// </summary>
        public abstract bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword);
        public abstract bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes);
        public abstract bool SetFace(int machineNumber, int dwEnrollNumber, int faceIndex, string strFaceData, int length);
        public abstract bool Restart();
        public abstract void SetCardNumber(int index, uint cardNumber);
        public abstract bool RefreshData();
        public abstract bool ReleaseMovimentsOnBuffer();
        public abstract bool RemoveIDFromHashTable(string key);
        public abstract bool CancelOperation();
        public abstract bool ClearAdministrators();
        public abstract int GetDeviceInfo(int dwInfo);
        public abstract bool SetUserTZ(int enrollNumber, ArrayList timeZoneIds);
        public abstract bool EnableUser(int enrollNumber, bool enable);
        public abstract DataTable GetNewRecords();
        /// <summary>
        /// Overloads Restart() by taking a device id, as UnlockDoor does with its four-argument
        /// form below.
        /// </summary>
        public abstract bool Restart(string idDevice);
        public abstract bool UnlockDoor(string idDevice, int delay, int doorNumber, bool manualClosing);
        /// <summary>
        /// Takes 30 time values after idTimeZone: three for each of the seven weekdays (21) and
        /// three for each of three holiday sets (9).
        /// </summary>
        public abstract bool SetTimeZone(string idTimeZone, int Sun1, int Sun2, int Sun3, int Mon1, int Mon2, int Mon3, int Tue1, int Tue2, int Tue3, int Wed1, int Wed2, int Wed3, int Thu1, int Thu2, int Thu3, int Fri1, int Fri2, int Fri3, int Sat1, int Sat2, int Sat3, int Hol1Time1, int Hol1Time2, int Hol1Time3, int Hol2Time1, int Hol2Time2, int Hol2Time3, int Hol3Time1, int Hol3Time2, int Hol3Time3);
        public abstract bool SetUserAuthorize(string idEmployee, string idTimeZone, int AuthorizeDoorId);
        /// <summary>
        /// Takes 24 settings, six kinds (name, lock duration, punch time, sensor, status delay,
        /// lock flag) for each of four doors, grouped by kind rather than by door, so door 2's
        /// values sit at positions 2, 6, 10, 14, 18 and 22.
        /// </summary>
        public abstract bool SetInBioConfigurations(string door1Name, string door2Name, string door3Name, string door4Name, int door1LockDuration, int door2LockDuration, int door3LockDuration, int door4LockDuration, int door1PunchTime, int door2PunchTime, int door3PunchTime, int door4PunchTime, string door1Sensor, string door2Sensor, string door3Sensor, string door4Sensor, int door1StatusDelay, int door2StatusDelay, int door3StatusDelay, int door4StatusDelay, bool door1Lock, bool door2Lock, bool door3Lock, bool door4Lock);
        public abstract string getDoorName();
        public abstract DataTable GetAllUserInfoInbioDoors(bool getFingerPrints, int doorsInBio);
        public abstract bool SetEnrollData(int dwEnrollNumber, int dwBackupNumber, int dwMachinePrivilege, string dwEnrollData, int dwPassword, byte[] templateBytes, int versionFingerPrint);
        public abstract string getWorkCode(string workCodeId);
        public abstract string setWorkCode(string workCodeId, string workCodeName);
        public abstract string deleteWorkCode(string workCodeId);
        public abstract bool setInbioParameters(string value);
        public abstract bool setInbioEvents(string value);
        public abstract bool deleteInbioEvents(string value);
        public abstract bool CheckConnection();
        public abstract string ReadTag();
        public abstract bool WriteTag(string tagNumber);
        public abstract string ReadSystemInfo();
        public abstract string ReadConfig();
        public abstract bool SetConfigurations(bool dhcp, bool useServer, bool syncTime, string ipAddress, string gateway, string subnetMask, string serverIP, string port);
        public abstract bool setInbioMultiCard(string index, string doorId, string group1, string group2, string group3, string group4, string group5);
        public abstract bool deleteInbioMultiCard(string index, string group);
        public abstract bool SetPalm(int machineNumber, int dwEnrollNumber, int index, string template);
        /// <summary>
        /// strResult is an out parameter, so every override must assign it on each path that
        /// returns, failures included.
        /// </summary>
        public abstract bool InbioData(int type, string tableName, string data, string filter, string options, out string strResult);

        #endregion
    }
}
