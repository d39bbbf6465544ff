// Stand-in for the Suprema terminal behind the BioStar 2 SDK (not a real device): one terminal per
// IP address, kept in memory for the process, and the person at it (Terminal) for the example and
// the tests.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// The person at the terminal: presents cards and places fingers.
/// </summary>
public static class Terminal
{
    /// <summary>
    /// The terminal identifies the card and logs it; the card then lies on the reader.
    /// </summary>
    public static void PresentCard(string ip, uint cardNumber)
    {
        TerminalDevice device;
        lock (TerminalDevice.Sync)
        {
            device = TerminalDevice.ForIP(ip);
            device.CardOnReader = cardNumber;
        }
        StoredUser holder = device.FindCardHolder(cardNumber);
        device.Record(holder != null ? BS2EventCodeEnum.VERIFY_SUCCESS_CARD : BS2EventCodeEnum.VERIFY_FAIL,
            holder != null ? holder.UserID : string.Empty);
    }

    /// <summary>
    /// Queues a finger for the next scan; an empty template is a smudged finger.
    /// </summary>
    public static void PlaceFinger(string ip, byte[] template)
    {
        lock (TerminalDevice.Sync)
            TerminalDevice.ForIP(ip).Fingers.Enqueue(template);
    }
}

internal class StoredUser
{
    public string UserID;
    public BS2User User;
    public BS2UserSetting Setting;
    public byte[] Name;
    public byte[] Pin;
    public byte[] Cards;
    public byte[] Fingers;
}

internal class TerminalDevice
{
    public static readonly object Sync = new object();
    private static readonly Dictionary<string, TerminalDevice> byIP = new Dictionary<string, TerminalDevice>();
    private static readonly Dictionary<uint, TerminalDevice> byID = new Dictionary<uint, TerminalDevice>();

    public readonly uint ID;
    public bool Connected;
    public double ClockOffset;
    public readonly List<StoredUser> Users = new List<StoredUser>();
    public readonly List<BS2Event> Log = new List<BS2Event>();
    public uint LastEventID;
    public API.OnLogReceived Monitor;
    public uint? CardOnReader;
    public readonly Queue<byte[]> Fingers = new Queue<byte[]>();

    private TerminalDevice(uint id)
    {
        ID = id;
    }

    /// <summary>The terminal at an IPv4 address, or null for anything else.</summary>
    public static TerminalDevice ForIP(string ip)
    {
        IPAddress address;
        if (ip == null || ip.Split('.').Length != 4 || !IPAddress.TryParse(ip, out address)
            || address.AddressFamily != AddressFamily.InterNetwork)
            return null;

        TerminalDevice device;
        if (!byIP.TryGetValue(ip, out device))
        {
            byte[] bytes = address.GetAddressBytes();
            device = new TerminalDevice((uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]));
            byIP[ip] = device;
            byID[device.ID] = device;
        }
        return device;
    }

    public static TerminalDevice ForID(uint deviceID)
    {
        TerminalDevice device;
        return byID.TryGetValue(deviceID, out device) ? device : null;
    }

    /// <summary>The terminal's clock: it keeps running from the value last set.</summary>
    public uint Now
    {
        get { return (uint)(Util.ConvertToUnixTimestamp(DateTime.Now) + ClockOffset); }
    }

    public StoredUser FindUser(string userID)
    {
        return Users.Find(user => user.UserID == userID);
    }

    public StoredUser FindCardHolder(uint cardNumber)
    {
        lock (Sync)
            return Users.Find(user =>
            {
                for (int i = 0; i < user.User.numCards; i++)
                    if (ReadCardNumber(user.Cards, i * 34 + 2) == cardNumber)
                        return true;
                return false;
            });
    }

    /// <summary>The number held big-endian in the last 8 of a card's 32 data bytes.</summary>
    public static ulong ReadCardNumber(byte[] cards, int dataOffset)
    {
        ulong number = 0;
        for (int i = 24; i < 32; i++)
            number = number << 8 | cards[dataOffset + i];
        return number;
    }

    /// <summary>Logs an event and hands it to the live log callback, if one is set.</summary>
    public void Record(BS2EventCodeEnum code, string userID)
    {
        BS2Event entry = Util.AllocateStructure<BS2Event>();
        API.OnLogReceived monitor;
        lock (Sync)
        {
            entry.id = ++LastEventID;
            entry.dateTime = Now;
            entry.code = (ushort)code;
            byte[] id = Encoding.ASCII.GetBytes(userID);
            Array.Copy(id, entry.userID, Math.Min(id.Length, 32));
            Log.Add(entry);
            monitor = Connected ? Monitor : null;
        }

        if (monitor != null)
        {
            IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BS2Event)));
            try
            {
                Marshal.StructureToPtr(entry, ptr, false);
                monitor(ID, ptr);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
