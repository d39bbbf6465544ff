// Stand-in for the Suprema BioStar 2 SDK (not the real SDK): the BS2_* calls the connector makes,
// served by the in-memory terminals of Terminal.cs.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

public static class API
{
    public delegate void OnLogReceived(UInt32 deviceID, IntPtr log);
    public delegate void OnReadyToScan(UInt32 deviceID, UInt32 sequence);
    public delegate bool IsAcceptableUserID(string userID);

    private const int USER_ID_SIZE = 32;
    private const int TEMPLATE_SIZE = 384;

    private static readonly HashSet<IntPtr> allocatedContexts = new HashSet<IntPtr>();
    private static readonly HashSet<IntPtr> initializedContexts = new HashSet<IntPtr>();
    private static int lastContext;

    #region context

    public static IntPtr BS2_AllocateContext()
    {
        lock (TerminalDevice.Sync)
        {
            IntPtr context = new IntPtr(++lastContext);
            allocatedContexts.Add(context);
            return context;
        }
    }

    public static int BS2_Initialize(IntPtr context)
    {
        lock (TerminalDevice.Sync)
        {
            if (!allocatedContexts.Contains(context))
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
            initializedContexts.Add(context);
            return (int)BS2ErrorCode.BS_SDK_SUCCESS;
        }
    }

    public static void BS2_ReleaseContext(IntPtr context)
    {
        lock (TerminalDevice.Sync)
        {
            allocatedContexts.Remove(context);
            initializedContexts.Remove(context);
        }
    }

    public static void BS2_ReleaseObject(IntPtr obj)
    {
        Marshal.FreeHGlobal(obj);
    }

    /// <summary>The connected terminal, or the error that stops the call.</summary>
    private static BS2ErrorCode Connected(IntPtr context, UInt32 deviceId, out TerminalDevice device)
    {
        device = null;
        if (!initializedContexts.Contains(context))
            return BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
        device = TerminalDevice.ForID(deviceId);
        if (device == null || !device.Connected)
            return BS2ErrorCode.BS_SDK_ERROR_NOT_CONNECTED;
        return BS2ErrorCode.BS_SDK_SUCCESS;
    }

    /// <summary>Runs an action on the connected terminal, under the lock, or gives the error.</summary>
    private static int OnConnected(IntPtr context, UInt32 deviceId, Action<TerminalDevice> action)
    {
        lock (TerminalDevice.Sync)
        {
            TerminalDevice device;
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result == BS2ErrorCode.BS_SDK_SUCCESS)
                action(device);
            return (int)result;
        }
    }

    #endregion

    #region connection

    /// <summary>
    /// This stub ignores devicePort and only looks the address up among its in-memory terminals,
    /// failing with BS_SDK_ERROR_INVALID_ADDRESS when none matches, whereas the SDK opens a network
    /// connection to the device.
    /// </summary>
    public static int BS2_ConnectDeviceViaIP(IntPtr context, string deviceAddress, UInt16 devicePort, out UInt32 deviceId)
    {
        deviceId = 0;
        lock (TerminalDevice.Sync)
        {
            if (!initializedContexts.Contains(context))
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_INITIALIZED;
            TerminalDevice device = TerminalDevice.ForIP(deviceAddress);
            if (device == null)
                return (int)BS2ErrorCode.BS_SDK_ERROR_INVALID_ADDRESS;
            device.Connected = true;
            deviceId = device.ID;
            return (int)BS2ErrorCode.BS_SDK_SUCCESS;
        }
    }

    public static int BS2_DisconnectDevice(IntPtr context, UInt32 deviceId)
    {
        return OnConnected(context, deviceId, device =>
        {
            device.Connected = false;
            device.Monitor = null;
        });
    }

    /// <summary>The terminal restarts: its connection drops, users and log stay.</summary>
    public static int BS2_RebootDevice(IntPtr context, UInt32 deviceId)
    {
        // Unlike the SDK, which tells the device to restart, this stub only runs the disconnect
        // path, which also drops the log monitor callback.
        return BS2_DisconnectDevice(context, deviceId);
    }

    public static int BS2_GetDeviceInfo(IntPtr context, UInt32 deviceId, out BS2SimpleDeviceInfo deviceInfo)
    {
        // The capability flags here are fixed (face off, the rest on) whatever the terminal,
        // unlike the SDK, which reports what the connected device supports.
        BS2SimpleDeviceInfo info = new BS2SimpleDeviceInfo();
        int result = OnConnected(context, deviceId, device =>
        {
            info.cardSupported = 1;
            info.fingerSupported = 1;
            info.pinSupported = 1;
            info.userNameSupported = 1;
            info.faceSupported = 0;
        });
        deviceInfo = info;
        return result;
    }

    public static int BS2_GetDeviceTime(IntPtr context, UInt32 deviceId, out UInt32 gmtTime)
    {
        UInt32 now = 0;
        int result = OnConnected(context, deviceId, device => now = device.Now);
        gmtTime = now;
        return result;
    }

    public static int BS2_SetDeviceTime(IntPtr context, UInt32 deviceId, UInt32 gmtTime)
    {
        return OnConnected(context, deviceId, device => device.ClockOffset = gmtTime - Util.ConvertToUnixTimestamp(DateTime.Now));
    }

    #endregion

    #region users

    public static int BS2_EnrolUser(IntPtr context, UInt32 deviceId, BS2UserBlob[] userBlob, UInt32 userCount, byte overwrite)
    {
        List<string> enrolled = new List<string>();
        TerminalDevice device;
        lock (TerminalDevice.Sync)
        {
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;

            for (int i = 0; i < userCount; i++)
            {
                BS2UserBlob blob = userBlob[i];
                StoredUser user = new StoredUser();
                user.UserID = ReadUserID(blob.user.userID);
                user.User = blob.user;
                user.User.userID = (byte[])blob.user.userID.Clone();
                user.Setting = blob.setting;
                user.Name = (byte[])blob.name.Clone();
                user.Pin = (byte[])blob.pin.Clone();
                user.Cards = CopyBlock(blob.cardObjs, blob.user.numCards * Marshal.SizeOf(typeof(BS2CSNCard)));
                user.Fingers = CopyBlock(blob.fingerObjs, blob.user.numFingers * Marshal.SizeOf(typeof(BS2Fingerprint)));

                device.Users.RemoveAll(stored => stored.UserID == user.UserID);
                device.Users.Add(user);
                enrolled.Add(user.UserID);
            }
        }

        foreach (string userID in enrolled)
            device.Record(BS2EventCodeEnum.USER_ENROLL_SUCCESS, userID);
        return (int)BS2ErrorCode.BS_SDK_SUCCESS;
    }

    public static int BS2_GetUserList(IntPtr context, UInt32 deviceId, out IntPtr outUidObjs, out UInt32 outNumUids, IsAcceptableUserID cbIsAcceptableUserID)
    {
        outUidObjs = IntPtr.Zero;
        outNumUids = 0;
        lock (TerminalDevice.Sync)
        {
            TerminalDevice device;
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;

            List<StoredUser> users = device.Users.FindAll(user => cbIsAcceptableUserID == null || cbIsAcceptableUserID(user.UserID));
            if (users.Count == 0)
                return (int)BS2ErrorCode.BS_SDK_SUCCESS;

            outUidObjs = Marshal.AllocHGlobal(users.Count * USER_ID_SIZE);
            for (int i = 0; i < users.Count; i++)
                Marshal.Copy(users[i].User.userID, 0, outUidObjs + i * USER_ID_SIZE, USER_ID_SIZE);
            outNumUids = (UInt32)users.Count;
            return (int)BS2ErrorCode.BS_SDK_SUCCESS;
        }
    }

    public static int BS2_GetUserInfos(IntPtr context, UInt32 deviceId, IntPtr uids, UInt32 uidCount, BS2UserBlob[] userBlobs)
    {
        lock (TerminalDevice.Sync)
        {
            TerminalDevice device;
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;

            List<StoredUser> users = FindUsers(device, uids, uidCount);
            if (users == null)
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND;

            for (int i = 0; i < users.Count; i++)
            {
                BS2UserBlob blob = Util.AllocateStructure<BS2UserBlob>();
                blob.user = users[i].User;
                blob.user.userID = (byte[])users[i].User.userID.Clone();
                blob.setting = users[i].Setting;
                blob.name = (byte[])users[i].Name.Clone();
                blob.pin = (byte[])users[i].Pin.Clone();
                blob.cardObjs = NewBlock(users[i].Cards);
                blob.fingerObjs = NewBlock(users[i].Fingers);
                userBlobs[i] = blob;
            }
            return (int)BS2ErrorCode.BS_SDK_SUCCESS;
        }
    }

    public static int BS2_RemoveUser(IntPtr context, UInt32 deviceId, IntPtr uids, UInt32 uidCount)
    {
        TerminalDevice device;
        List<StoredUser> users;
        lock (TerminalDevice.Sync)
        {
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;

            users = FindUsers(device, uids, uidCount);
            if (users == null)
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_FOUND;
            foreach (StoredUser user in users)
                device.Users.Remove(user);
        }

        foreach (StoredUser user in users)
            device.Record(BS2EventCodeEnum.USER_DELETE_SUCCESS, user.UserID);
        return (int)BS2ErrorCode.BS_SDK_SUCCESS;
    }

    public static int BS2_RemoveAllUser(IntPtr context, UInt32 deviceId)
    {
        return OnConnected(context, deviceId, device => device.Users.Clear());
    }

    private static string ReadUserID(byte[] userID)
    {
        return Encoding.ASCII.GetString(userID).TrimEnd('\0');
    }

    /// <summary>The users of a block of 32-byte IDs, or null when one is absent.</summary>
    private static List<StoredUser> FindUsers(TerminalDevice device, IntPtr uids, UInt32 uidCount)
    {
        List<StoredUser> users = new List<StoredUser>();
        byte[] userID = new byte[USER_ID_SIZE];
        for (int i = 0; i < uidCount; i++)
        {
            Marshal.Copy(uids + i * USER_ID_SIZE, userID, 0, USER_ID_SIZE);
            StoredUser user = device.FindUser(ReadUserID(userID));
            if (user == null)
                return null;
            users.Add(user);
        }
        return users;
    }

    private static byte[] CopyBlock(IntPtr source, int size)
    {
        byte[] block = new byte[size];
        if (size > 0)
            Marshal.Copy(source, block, 0, size);
        return block;
    }

    private static IntPtr NewBlock(byte[] block)
    {
        if (block.Length == 0)
            return IntPtr.Zero;
        IntPtr ptr = Marshal.AllocHGlobal(block.Length);
        Marshal.Copy(block, 0, ptr, block.Length);
        return ptr;
    }

    #endregion

    #region log

    public static int BS2_GetLog(IntPtr context, UInt32 deviceId, UInt32 eventId, UInt32 amount, out IntPtr logObjs, out UInt32 numLog)
    {
        logObjs = IntPtr.Zero;
        numLog = 0;
        lock (TerminalDevice.Sync)
        {
            TerminalDevice device;
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;

            List<BS2Event> events = device.Log.FindAll(entry => entry.id > eventId);
            if (events.Count > amount)
                events.RemoveRange((int)amount, events.Count - (int)amount);
            if (events.Count == 0)
                return (int)BS2ErrorCode.BS_SDK_SUCCESS;

            int size = Marshal.SizeOf(typeof(BS2Event));
            logObjs = Marshal.AllocHGlobal(events.Count * size);
            for (int i = 0; i < events.Count; i++)
                Marshal.StructureToPtr(events[i], logObjs + i * size, false);
            numLog = (UInt32)events.Count;
            return (int)BS2ErrorCode.BS_SDK_SUCCESS;
        }
    }

    public static int BS2_ClearLog(IntPtr context, UInt32 deviceId)
    {
        return OnConnected(context, deviceId, device => device.Log.Clear());
    }

    public static int BS2_StartMonitoringLog(IntPtr context, UInt32 deviceId, OnLogReceived cbOnLogReceived)
    {
        return OnConnected(context, deviceId, device => device.Monitor = cbOnLogReceived);
    }

    public static int BS2_StopMonitoringLog(IntPtr context, UInt32 deviceId)
    {
        return BS2_StartMonitoringLog(context, deviceId, null);
    }

    #endregion

    #region card and fingerprint

    /// <summary>
    /// This stub does not wait for a card: it takes whatever card is already on the reader and
    /// fails at once with BS_SDK_ERROR_TIMEOUT if there is none, whereas the SDK waits for a card
    /// to be presented.
    /// </summary>
    public static int BS2_ScanCard(IntPtr context, UInt32 deviceId, out BS2Card card, OnReadyToScan cbReadyToScan)
    {
        card = Util.AllocateStructure<BS2Card>();
        uint? cardNumber;
        lock (TerminalDevice.Sync)
        {
            TerminalDevice device;
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;
            cardNumber = device.CardOnReader;
            device.CardOnReader = null;
        }

        if (cbReadyToScan != null)
            cbReadyToScan(deviceId, 0);
        if (cardNumber == null)
            return (int)BS2ErrorCode.BS_SDK_ERROR_TIMEOUT;

        // A CSN card: type, size and 32 data bytes, the number big-endian in the last ones
        card.cardUnion[0] = 0x2A;
        card.cardUnion[1] = 32;
        for (int i = 0; i < 4; i++)
            card.cardUnion[33 - i] = (byte)(cardNumber.Value >> (8 * i));
        return (int)BS2ErrorCode.BS_SDK_SUCCESS;
    }

    public static int BS2_GetFingerprintConfig(IntPtr context, UInt32 deviceId, out BS2FingerprintConfig config)
    {
        // The template format is always FORMAT_SUPREMA in this stub, and config is filled even
        // when the call fails, unlike the SDK, which reads the setting from the device.
        config = new BS2FingerprintConfig();
        config.templateFormat = (byte)BS2FingerprintTemplateFormatEnum.FORMAT_SUPREMA;
        return OnConnected(context, deviceId, device => { });
    }

    /// <summary>Takes the next finger placed into the template slot asked for.</summary>
    public static int BS2_ScanFingerprint(IntPtr context, UInt32 deviceId, ref BS2Fingerprint finger, UInt32 templateIndex, UInt32 quality, byte templateFormat, OnReadyToScan cbReadyToScan)
    {
        // Like BS2_ScanCard in this stub, this does not wait for a finger: an empty queue fails at
        // once with BS_SDK_ERROR_TIMEOUT, and a queued zero-length template gives
        // BS_SDK_ERROR_CAPTURE_LOW_QUALITY.
        byte[] template = null;
        lock (TerminalDevice.Sync)
        {
            TerminalDevice device;
            BS2ErrorCode result = Connected(context, deviceId, out device);
            if (result != BS2ErrorCode.BS_SDK_SUCCESS)
                return (int)result;
            if (device.Fingers.Count > 0)
                template = device.Fingers.Dequeue();
        }

        if (cbReadyToScan != null)
            cbReadyToScan(deviceId, templateIndex);
        if (template == null)
            return (int)BS2ErrorCode.BS_SDK_ERROR_TIMEOUT;
        if (template.Length == 0)
            return (int)BS2ErrorCode.BS_SDK_ERROR_CAPTURE_LOW_QUALITY;

        Array.Clear(finger.data, (int)templateIndex * TEMPLATE_SIZE, TEMPLATE_SIZE);
        Array.Copy(template, 0, finger.data, (int)templateIndex * TEMPLATE_SIZE, Math.Min(template.Length, TEMPLATE_SIZE));
        return (int)BS2ErrorCode.BS_SDK_SUCCESS;
    }

    /// <summary>Succeeds when the two templates are of the same finger.</summary>
    public static int BS2_VerifyFingerprint(IntPtr context, UInt32 deviceId, ref BS2Fingerprint finger)
    {
        int result = OnConnected(context, deviceId, device => { });
        if (result != (int)BS2ErrorCode.BS_SDK_SUCCESS)
            return result;

        // This stub requires the first two template slots to match byte for byte, whereas the
        // SDK's matcher accepts two different scans of the same finger.
        for (int i = 0; i < TEMPLATE_SIZE; i++)
            if (finger.data[i] != finger.data[TEMPLATE_SIZE + i])
                return (int)BS2ErrorCode.BS_SDK_ERROR_NOT_SAME_FINGERPRINT;
        return (int)BS2ErrorCode.BS_SDK_SUCCESS;
    }

    #endregion
}
