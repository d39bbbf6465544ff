// Stand-in for the Suprema BioStar 2 SDK (not the real SDK): the codes, structures and helpers
// that the connector uses, written from its calls. Codes and values are this stand-in's own.
using System;
using System.Runtime.InteropServices;

public enum BS2ErrorCode
{
    BS_SDK_SUCCESS = 0,
    BS_SDK_ERROR_CAPTURE_LOW_QUALITY = -1,
    BS_SDK_ERROR_EXTRACTION_LOW_QUALITY = -2,
    BS_SDK_ERROR_NOT_INITIALIZED = -3,
    BS_SDK_ERROR_INVALID_ADDRESS = -4,
    BS_SDK_ERROR_NOT_CONNECTED = -5,
    BS_SDK_ERROR_NOT_FOUND = -6,
    BS_SDK_ERROR_TIMEOUT = -7,
    BS_SDK_ERROR_NOT_SAME_FINGERPRINT = -8
}

/// <summary>
/// Event codes: the high byte (MASK) is the group, the low byte the sub-code within it.
/// </summary>
public enum BS2EventCodeEnum : ushort
{
    MASK = 0xFF00,

    VERIFY_SUCCESS = 0x1000,
    VERIFY_SUCCESS_ID_PIN = 0x1001,
    VERIFY_SUCCESS_ID_FINGER = 0x1002,
    VERIFY_SUCCESS_ID_FINGER_PIN = 0x1003,
    VERIFY_SUCCESS_ID_FACE = 0x1004,
    VERIFY_SUCCESS_ID_FACE_PIN = 0x1005,
    VERIFY_SUCCESS_CARD = 0x1006,
    VERIFY_SUCCESS_CARD_PIN = 0x1007,
    VERIFY_SUCCESS_CARD_FINGER = 0x1008,
    VERIFY_SUCCESS_CARD_FINGER_PIN = 0x1009,
    VERIFY_SUCCESS_CARD_FACE = 0x100A,
    VERIFY_SUCCESS_CARD_FACE_PIN = 0x100B,
    VERIFY_SUCCESS_AOC = 0x100C,
    VERIFY_SUCCESS_AOC_PIN = 0x100D,
    VERIFY_SUCCESS_AOC_FINGER = 0x100E,
    VERIFY_SUCCESS_AOC_FINGER_PIN = 0x100F,
    VERIFY_FAIL = 0x1100,
    VERIFY_DURESS = 0x1200,
    IDENTIFY_SUCCESS = 0x1300,
    IDENTIFY_FAIL = 0x1400,
    IDENTIFY_DURESS = 0x1500,

    DOOR_UNLOCKED = 0x2000,
    DOOR_LOCKED = 0x2100,
    DOOR_OPENED = 0x2200,
    DOOR_CLOSED = 0x2300,
    DOOR_FORCED_OPEN = 0x2400,
    DOOR_HELD_OPEN = 0x2500,
    DOOR_FORCED_OPEN_ALARM = 0x2600,
    DOOR_FORCED_OPEN_ALARM_CLEAR = 0x2700,
    DOOR_HELD_OPEN_ALARM = 0x2800,
    DOOR_HELD_OPEN_ALARM_CLEAR = 0x2900,
    DOOR_APB_ALARM = 0x2A00,
    DOOR_APB_ALARM_CLEAR = 0x2B00,

    ZONE_APB_ALARM = 0x3000,
    ZONE_APB_ALARM_CLEAR = 0x3100,
    ZONE_TIMED_APB_ALARM = 0x3200,
    ZONE_TIMED_APB_ALARM_CLEAR = 0x3300,
    ZONE_FIRE_ALARM = 0x3400,
    ZONE_FIRE_ALARM_CLEAR = 0x3500,
    ZONE_SCHEDULED_LOCK_VIOLATION = 0x3600,
    ZONE_SCHEDULED_LOCK_START = 0x3700,
    ZONE_SCHEDULED_LOCK_END = 0x3800,
    ZONE_SCHEDULED_UNLOCK_START = 0x3900,
    ZONE_SCHEDULED_UNLOCK_END = 0x3A00,
    ZONE_SCHEDULED_LOCK_ALARM = 0x3B00,
    ZONE_SCHEDULED_LOCK_ALARM_CLEAR = 0x3C00,

    DEVICE_INPUT_DETECTED = 0x4000,
    SUPERVISED_INPUT_SHORT = 0x4100,
    SUPERVISED_INPUT_OPEN = 0x4200,

    USER_ENROLL_SUCCESS = 0x5000,
    USER_ENROLL_FAIL = 0x5100,
    USER_UPDATE_SUCCESS = 0x5200,
    USER_UPDATE_FAIL = 0x5300,
    USER_DELETE_SUCCESS = 0x5400,
    USER_DELETE_FAIL = 0x5500
}

public enum BS2TNAKeyEnum : byte
{
    UNSPECIFIED = 0
}

public enum BS2FingerprintTemplateFormatEnum : byte
{
    FORMAT_SUPREMA = 0
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2CSNCard
{
    public byte type;
    public byte size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] data;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Card
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 34)]
    public byte[] cardUnion;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Fingerprint
{
    public byte index;
    public byte flag;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
    public byte[] reserved;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 768)]
    public byte[] data;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2User
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] userID;
    public byte formatVersion;
    public byte flag;
    public UInt16 version;
    public byte numCards;
    public byte numFingers;
    public byte numFaces;
    public UInt32 fingerChecksum;
    public UInt32 faceChecksum;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2UserSetting
{
    public UInt32 startTime;
    public UInt32 endTime;
    public byte fingerAuthMode;
    public byte cardAuthMode;
    public byte idAuthMode;
    public byte securityLevel;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2UserPhoto
{
    public UInt32 size;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16384)]
    public byte[] data;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2UserBlob
{
    public BS2User user;
    public BS2UserSetting setting;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 192)]
    public byte[] name;
    public BS2UserPhoto photo;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] pin;
    public IntPtr cardObjs;
    public IntPtr fingerObjs;
    public IntPtr faceObjs;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public UInt32[] accessGroupId;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2Event
{
    public UInt32 id;
    public UInt32 dateTime;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
    public byte[] userID;
    public UInt16 code;
    public byte param;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2SimpleDeviceInfo
{
    public byte cardSupported;
    public byte fingerSupported;
    public byte faceSupported;
    public byte pinSupported;
    public byte userNameSupported;
}

[StructLayout(LayoutKind.Sequential)]
public struct BS2FingerprintConfig
{
    public byte templateFormat;
}

public static class Util
{
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

    /// <summary>A structure with its arrays allocated and zeroed.</summary>
    public static T AllocateStructure<T>() where T : struct
    {
        return ConvertTo<T>(new byte[Marshal.SizeOf(typeof(T))]);
    }

    public static T[] AllocateStructureArray<T>(int count) where T : struct
    {
        T[] structures = new T[count];
        for (int i = 0; i < count; i++)
            structures[i] = AllocateStructure<T>();
        return structures;
    }

    /// <summary>Seconds since 1970-01-01 of the wall-clock time.</summary>
    public static double ConvertToUnixTimestamp(DateTime date)
    {
        return (date - Epoch).TotalSeconds;
    }

    public static DateTime ConvertFromUnixTimestamp(double timestamp)
    {
        return Epoch.AddSeconds(timestamp);
    }

    public static T ConvertTo<T>(byte[] bytes) where T : struct
    {
        GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }
}
