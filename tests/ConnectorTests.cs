/*
 * Exercises SupremaFirmware2DeviceConnector against the in-memory terminal in stubs/, which keeps
 * one device per IPv4 address in static dictionaries for the whole process, so users, log entries
 * or queued fingers left by one test would show up in any other test that used the same address.
 * Each test builds a connector through Connector, which wires its events into the four lists, then
 * drives it directly or through the Terminal helpers that act as a person at the reader. xUnit
 * creates a new class instance for each test, so the lists start empty every time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SupremaFirmware2DeviceConnector.Tests
{
    /// <summary>
    /// One test for each task the host gives the connector, then the branches those tasks rest on,
    /// run on the stand-in terminal of stubs/: a loopback IP of its own for each test.
    /// </summary>
    public class ConnectorTests
    {
        /// <summary>
        /// Filled by the handlers that Connector attaches. connected and disconnected receive the
        /// id the event passes, which these tests expect to be "1", the constructor's first
        /// argument.
        /// </summary>
        private readonly List<string> connected = new List<string>();
        private readonly List<string> disconnected = new List<string>();
        /// <summary>
        /// Error codes from OnErrorConnectingDevice, such as LOGIN_FAILED or READ_CARD, checked by
        /// exact value.
        /// </summary>
        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// Terminal.PresentCard calls the monitor callback synchronously from
        /// TerminalDevice.Record, and only while the device is Connected. So this list is already
        /// filled when PresentCard returns, and tests can assert on it right away.
        /// </summary>
        private readonly List<DeviceConnections.DeviceConnVerifyEventArgs> verified = new List<DeviceConnections.DeviceConnVerifyEventArgs>();

        /// <summary>
        /// Builds the connector without connecting. Only ip, supremaMode and server vary between
        /// tests, and mode 1 is used only with a server in the server-mode test.
        /// </summary>
        private SupremaFirmware2DeviceConnector Connector(string ip, int supremaMode = 0, SupremaServer.SupremaServer server = null)
        {
            SupremaFirmware2DeviceConnector device = new SupremaFirmware2DeviceConnector("1", "Test", "Entrada",
                0, ip, 51211, 1, supremaMode, server, true, true, false, false, false, false, 0);
            device.OnConnectedDevice += (sender, id) => connected.Add(id);
            device.OnDisconnectedDevice += (sender, id) => disconnected.Add(id);
            device.OnErrorConnectingDevice += (sender, e) => errors.Add(e.Error);
            device.OnUserVerify += (sender, e) => verified.Add(e);
            return device;
        }

        /// <summary>
        /// Asserting the connect here makes a later failure point at the call under test rather
        /// than at connecting.
        /// </summary>
        private SupremaFirmware2DeviceConnector Connected(string ip)
        {
            SupremaFirmware2DeviceConnector device = Connector(ip);
            Assert.True(device.ConnectEthernet());
            return device;
        }

        /// <summary>
        /// Gives 384 pseudo-random bytes, the same for the same seed. Finger(4) twice therefore
        /// counts as one finger, and seeds 5 and 6 as two different fingers.
        /// </summary>
        private static byte[] Finger(int seed)
        {
            byte[] template = new byte[384];
            new Random(seed).NextBytes(template);
            return template;
        }

        [Fact]
        public void ConnectEthernet_RaisesConnectedAndStartsLiveLog_AnAddressThatIsNotAnIPFails()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.1");
            Assert.Equal(new[] { "1" }, connected);
            Assert.True(device.SetCompleteUserInfo(7, "Ana", 0, true, 0, 700, 0, new byte[0], 0, null));
            Assert.True(device.Disconnect());

            // Reconnecting has to register the live log again: Record only passes events to
            // Monitor while Connected, so the single verify for card 700 proves the second
            // ConnectEthernet restored it.
            Assert.True(device.ConnectEthernet());
            Terminal.PresentCard("127.0.1.1", 700);
            Assert.Equal(7, Assert.Single(verified).EnrollNumber);

            // "not-an-ip" has no four dot-separated parts, so the stub's ForIP gives no terminal
            // for it, and only LOGIN_FAILED is expected in errors.
            Assert.False(Connector("not-an-ip").ConnectEthernet());
            Assert.Equal(new[] { "LOGIN_FAILED" }, errors);
        }

        [Fact]
        public void Disconnect_RaisesDisconnected_WhenItFailsRaisesAnError()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.2");
            Assert.True(device.Disconnect());
            Assert.Equal(new[] { "1" }, disconnected);

            // A second Disconnect on an already closed connection must fail and raise
            // DISCONNECT_ERROR, while disconnected still holds a single id.
            Assert.False(device.Disconnect());
            Assert.Equal(new[] { "DISCONNECT_ERROR" }, errors);
        }

        [Fact]
        public void CheckConnection_DirectMode_TrueWhileTheTerminalAnswers()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.3");
            Assert.True(device.CheckConnection());
            device.Disconnect();
            Assert.False(device.CheckConnection());
        }

        [Fact]
        public void CheckConnection_ServerMode_StartsTheServerAndSeesTheTerminalsConnection()
        {
            // Binding port 0 makes the OS choose a free port. The listener is stopped at once so
            // that SupremaServer can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            SupremaServer.SupremaServer server = new SupremaServer.SupremaServer(port);
            SupremaFirmware2DeviceConnector device = Connector("127.0.0.1", 1, server);
            // No terminal has connected yet, so the result is false, but this call is expected to
            // start the server, as startServer shows.
            Assert.False(device.CheckConnection());
            Assert.True(server.startServer);

            // This TcpClient plays the terminal dialling in to the server.
            TcpClient terminal = new TcpClient();
            terminal.Connect(IPAddress.Loopback, port);
            Assert.True(device.CheckConnection());

            terminal.Close();
            // The server may notice the closed socket only after a delay. The loop polls at most
            // 50 times, 20 ms apart, which is about one second, and stops at the first false.
            bool stillConnected = true;
            for (int i = 0; i < 50 && stillConnected; i++)
            {
                Thread.Sleep(20);
                stillConnected = device.CheckConnection();
            }
            Assert.False(stillConnected);
        }

        [Fact]
        public void SetDeviceTime_ShiftsByTheZoneLessTheMachinesOffset_OtherValuesKeepLocalTime()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.4");
            device.SetCompleteUserInfo(5, "Rui", 0, true, 0, 500, 0, new byte[0], 0, null);

            Assert.True(device.SetDeviceTime(3));
            Terminal.PresentCard("127.0.1.4", 500);
            // Worked example: on a machine whose base offset is UTC+1, zone 3 moves the clock 3 −
            // 1 = 2 hours ahead of local time. BaseUtcOffset ignores daylight saving, and .Hours
            // drops any minutes. The ±5 s window covers the time between the calls.
            DateTime expected = DateTime.Now.AddHours(3 - TimeZoneInfo.Local.BaseUtcOffset.Hours);
            Assert.InRange((verified.Last().DateTime - expected).TotalSeconds, -5, 5);

            // 20 is expected to leave the terminal on the machine's local time.
            Assert.True(device.SetDeviceTime(20));
            Terminal.PresentCard("127.0.1.4", 500);
            Assert.InRange((verified.Last().DateTime - DateTime.Now).TotalSeconds, -5, 5);
        }

        [Fact]
        public void SetCompleteUserInfo_ThenGetAllUserInfo_GivesARowPerUser()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.5");
            // Two scans of finger 1, then two of finger 2: 4 × 384 = 1536 bytes for a finger count
            // of 2, that is 768 bytes per finger.
            byte[] templates = Finger(1).Concat(Finger(1)).Concat(Finger(2)).Concat(Finger(2)).ToArray();
            Assert.True(device.SetCompleteUserInfo(11, "Ana", 4321, true, 0, 123456, 2, templates, 0, null));
            Assert.True(device.SetCompleteUserInfo(12, "Rui", 0, true, 0, 654321, 0, new byte[0], 0, 1, null));

            DataTable users = device.GetAllUserInfo();
            Assert.Equal(2, users.Rows.Count);
            // Rows come in the order the users were written. Column 0 holds the enroll number as
            // text, 2 the password ("" for 0), 5 the card number, and 6 a nested table of fingers
            // with the index in 0, the size in 2 and the template in 3.
            DataRow ana = users.Rows[0];
            Assert.Equal("11", ana[0]);
            Assert.Equal("4321", ana[2]);
            Assert.Equal("123456", ana[5]);
            DataTable fingers = (DataTable)ana[6];
            Assert.Equal(2, fingers.Rows.Count);
            Assert.Equal(1, fingers.Rows[1][0]);
            Assert.Equal(768, fingers.Rows[1][2]);
            // The second finger is bytes 768 to 1535 of the input, the two scans of Finger(2).
            Assert.Equal(templates.Skip(768).ToArray(), (byte[])fingers.Rows[1][3]);
            Assert.Equal("654321", users.Rows[1][5]);
            Assert.Equal("", users.Rows[1][2]);
            // These flags are not expected to change which users come back.
            Assert.Equal(2, device.GetAllUserInfo(true, false, false).Rows.Count);
        }

        [Fact]
        public void SetCompleteUserInfo_CardZeroStoresNoCard_FewerTemplateBytesThanFingersFails()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.6");
            Assert.True(device.SetCompleteUserInfo(21, "Ana", 0, true, 0, 0, 0, new byte[0], 0, null));
            // Card 0 shows as "", so no card is stored. The stub's FindCardHolder only reads the
            // first numCards card slots.
            Assert.Equal("", device.GetAllUserInfo().Rows[0][5]);

            // A finger count of 2 needs 2 × 768 = 1536 bytes, but only 768 are given. The call
            // must fail with SET_USERINFO and store nothing, so only Ana's row remains.
            Assert.False(device.SetCompleteUserInfo(22, "Rui", 0, true, 0, 1, 2, new byte[768], 0, null));
            Assert.Equal(new[] { "SET_USERINFO" }, errors);
            Assert.Single(device.GetAllUserInfo().Rows);
        }

        [Fact]
        public void GetUserInfo_GivesThatUsersRow_NoRowWhenAbsent()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.7");
            // One finger takes 768 bytes, here two scans of Finger(3).
            byte[] template = Finger(3).Concat(Finger(3)).ToArray();
            device.SetCompleteUserInfo(31, "Ana", 0, true, 0, 3100, 1, template, 0, null);
            device.SetCompleteUserInfo(32, "Rui", 0, true, 0, 3200, 0, new byte[0], 0, null);

            DataRow row = (DataRow)Assert.Single(device.GetUserInfo(31).Rows);
            Assert.Equal("31", row[0]);
            Assert.Equal("3100", row[5]);
            Assert.Equal(template, (byte[])((DataTable)row[6]).Rows[0][3]);

            // An absent user gives an empty table, not null.
            Assert.Empty(device.GetUserInfo(33).Rows);
        }

        [Fact]
        public void DeleteEnrollData_RemovesTheUser_AnAbsentUserFailsNamingIt()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.8");
            device.SetCompleteUserInfo(41, "Ana", 0, true, 0, 4100, 0, new byte[0], 0, null);

            Assert.True(device.DeleteEnrollData(41, 0));
            Assert.Empty(device.GetAllUserInfo().Rows);

            Assert.False(device.DeleteEnrollData(41, 0));
            Assert.Contains("41", Assert.Single(errors));
        }

        [Fact]
        public void GetGeneralLogData_KeepsOnlyVerifyEventsThatNameAUser()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.9");
            device.SetCompleteUserInfo(51, "Ana", 0, true, 0, 5100, 0, new byte[0], 0, null);
            device.SetCompleteUserInfo(52, "Rui", 0, true, 0, 5200, 0, new byte[0], 0, null);
            device.DeleteEnrollData(52, 0);
            Terminal.PresentCard("127.0.1.9", 5100);
            Terminal.PresentCard("127.0.1.9", 9999);

            // Card 9999 is logged as VERIFY_FAIL with an empty user ID and must be dropped,
            // leaving only Ana's verify. The row comes back even though both bounds are the moment
            // of this call.
            DataRow row = (DataRow)Assert.Single(device.GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows);
            Assert.Equal("51", row[0]);
            // Column 4 is the event time. The terminal clock here has no offset, so it matches
            // local now.
            Assert.InRange((DateTime.Now - (DateTime)row[4]).TotalSeconds, -5, 5);
            // GetNewRecords is expected to give the same single verify row.
            Assert.Equal("51", ((DataRow)Assert.Single(device.GetNewRecords().Rows))[0]);

            device.Disconnect();
            // Once disconnected, the call gives null rather than an empty table, and raises
            // GENERAL_LOG.
            Assert.Null(device.GetGeneralLogData(false, DateTime.Now, DateTime.Now));
            Assert.Equal("GENERAL_LOG", errors.Last());
        }

        [Fact]
        public void LiveEvents_KnownCardRaisesUserVerify_AlsoAfterWritingAndReading_NoneForUnknownOrStopped()
        {
            const string ip = "127.0.1.10";
            SupremaFirmware2DeviceConnector device = Connected(ip);
            Assert.True(device.SetCompleteUserInfo(61, "Ana", 0, true, 0, 6100, 0, new byte[0], 0, null));
            Terminal.PresentCard(ip, 6100);
            DeviceConnections.DeviceConnVerifyEventArgs e = Assert.Single(verified);
            Assert.Equal(61, e.EnrollNumber);
            Assert.Equal((int)BS2EventCodeEnum.VERIFY_SUCCESS_CARD, e.EventCode);

            // Reading every user and then reading a card must not stop live events: three
            // presentations of card 6100 give three verifies.
            device.GetAllUserInfo();
            Terminal.PresentCard(ip, 6100);
            // PresentCard leaves the card on the reader (CardOnReader), and ReadCardWithReturn
            // reports it as "number;0".
            Assert.Equal("6100;0", device.ReadCardWithReturn());
            Terminal.PresentCard(ip, 6100);
            Assert.Equal(3, verified.Count);

            // An unknown card raises no verify. After StopRealTimeReads, a known card raises none
            // either, so the count stays 3.
            Terminal.PresentCard(ip, 9999);
            Assert.True(device.StopRealTimeReads());
            Terminal.PresentCard(ip, 6100);
            Assert.Equal(3, verified.Count);
        }

        [Fact]
        public void ReadCardWithReturn_GivesTheCard_NoCardGivesEmptyAndReadCard()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.11");
            Terminal.PresentCard("127.0.1.11", 123456);
            Assert.Equal("123456;0", device.ReadCardWithReturn());

            // The first read is expected to take the card off the reader, so a second read gives
            // "" and raises READ_CARD.
            Assert.Equal("", device.ReadCardWithReturn());
            Assert.Equal(new[] { "READ_CARD" }, errors);
        }

        [Fact]
        public void StartEnrollWithReturn_TwoScansOfOneFinger_ASmudgedScanIsRepeated()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.12");
            // Queue order matters: a good scan, then an empty template that the stub treats as a
            // smudged scan, then the same finger again. The smudged scan must be retried, and the
            // result is the two good scans joined, 768 bytes.
            Terminal.PlaceFinger("127.0.1.12", Finger(4));
            Terminal.PlaceFinger("127.0.1.12", new byte[0]);
            Terminal.PlaceFinger("127.0.1.12", Finger(4));

            Assert.Equal(Finger(4).Concat(Finger(4)).ToArray(), device.StartEnrollWithReturn(1, 0));
        }

        [Fact]
        public void StartEnrollWithReturn_TwoDifferentFingersOrNoFingerGiveAnEmptyArray()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.13");
            Terminal.PlaceFinger("127.0.1.13", Finger(5));
            Terminal.PlaceFinger("127.0.1.13", Finger(6));
            // Two different fingers give an empty array. Both queued scans are used up by this
            // call, so the next one starts with an empty queue.
            Assert.Empty(device.StartEnrollWithReturn(1, 0));

            Terminal.PlaceFinger("127.0.1.13", Finger(5));
            // With only one scan queued, the second scan finds no finger, which again gives an
            // empty array.
            Assert.Empty(device.StartEnrollWithReturn(1, 0));
        }

        [Fact]
        public void ClearLog_EmptiesTheLog_ClearAllData_EmptiesLogAndUsers()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.14");
            device.SetCompleteUserInfo(71, "Ana", 0, true, 0, 7100, 0, new byte[0], 0, null);
            Terminal.PresentCard("127.0.1.14", 7100);

            // ClearLog empties the log but keeps the users. ClearAllData, further down, removes
            // both.
            Assert.True(device.ClearLog(false, DateTime.Now, DateTime.Now));
            Assert.Empty(device.GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows);
            Assert.Single(device.GetAllUserInfo().Rows);

            Terminal.PresentCard("127.0.1.14", 7100);
            Assert.True(device.ClearAllData());
            Assert.Empty(device.GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows);
            Assert.Empty(device.GetAllUserInfo().Rows);
        }

        [Fact]
        public void Restart_DropsTheConnectionUntilConnectEthernet_CallsFailMeanwhile()
        {
            SupremaFirmware2DeviceConnector device = Connected("127.0.1.15");
            // After Restart the connection is gone until ConnectEthernet is called again, so
            // ClearLog fails with CLEAR_LOG.
            Assert.True(device.Restart());
            Assert.False(device.CheckConnection());
            Assert.False(device.ClearLog(false, DateTime.Now, DateTime.Now));
            Assert.Equal(new[] { "CLEAR_LOG" }, errors);

            Assert.True(device.ConnectEthernet());
            // The overload that takes a string also restarts and drops the connection.
            Assert.True(device.Restart("1"));
            Assert.False(device.CheckConnection());
        }

        [Fact]
        public void UnsupportedMembers_RaiseAnErrorOrThrowNotSupported()
        {
            // Never connected. COM connection is not supported and raises
            // CONNECT_COM_CONFIG_ERROR, ProductCode gives null, and getDoorName throws
            // NotSupportedException.
            SupremaFirmware2DeviceConnector device = Connector("127.0.1.16");
            Assert.False(device.ConnectCOM());
            Assert.Equal(new[] { "CONNECT_COM_CONFIG_ERROR" }, errors);
            Assert.Null(device.ProductCode());
            Assert.Throws<NotSupportedException>(() => device.getDoorName());
        }
    }
}
