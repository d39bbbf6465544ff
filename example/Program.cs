/*
 * Runs the connector against a terminal at the given address and prints each step: it wires
 * console output to the four events, then connects, sets the time, enrolls a fingerprint, stores
 * two users, reads them back, presents two cards, reads the log and disconnects.
 */
using System;
using System.Data;

namespace Example
{
    /// <summary>
    /// Faz o papel do programa de assiduidade: cria o SupremaServer e o conector e percorre
    /// as operacoes principais no terminal (o stand-in de stubs/).
    /// Argumentos opcionais: IP e porta do terminal, supremaMode, porta do SupremaServer.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Missing arguments fall back to the defaults on each line; a non-numeric port, mode
            // or server port makes int.Parse throw before anything is created.
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? int.Parse(args[1]) : 51211;
            int supremaMode = args.Length > 2 ? int.Parse(args[2]) : 0;
            int serverPort = args.Length > 3 ? int.Parse(args[3]) : 51212;

            SupremaServer.SupremaServer server = new SupremaServer.SupremaServer(serverPort);
            SupremaFirmware2DeviceConnector.SupremaFirmware2DeviceConnector device =
                new SupremaFirmware2DeviceConnector.SupremaFirmware2DeviceConnector("1", "Terminal 1", "Entrada",
                    0, ip, port, 1, supremaMode, server, true, true, false, false, false, false, 0);

            device.OnConnectedDevice += (sender, id) => Console.WriteLine("> ConnectedDevice " + id);
            device.OnDisconnectedDevice += (sender, id) => Console.WriteLine("> DisconnectedDevice " + id);
            device.OnErrorConnectingDevice += (sender, e) => Console.WriteLine("> ErrorConnectingDevice " + e.Error);
            device.OnUserVerify += (sender, e) => Console.WriteLine("> UserVerify " + e.EnrollNumber + " at " + e.DateTime);

            Console.WriteLine("ConnectEthernet: " + device.ConnectEthernet());
            Console.WriteLine("SetDeviceTime: " + device.SetDeviceTime(0));

            // 384 bytes matches the template slot size API uses, and the fixed seed 7 gives the
            // same bytes every run; placing them twice offers two identical scans, which
            // API.BS2_VerifyFingerprint needs in order to succeed.
            byte[] finger = new byte[384];
            new Random(7).NextBytes(finger);
            Terminal.PlaceFinger(ip, finger);
            Terminal.PlaceFinger(ip, finger);
            byte[] template = device.StartEnrollWithReturn(1, 0);
            Console.WriteLine("StartEnrollWithReturn: " + template.Length + " bytes");

            // User 1 gets card 1001 and the scanned template with one finger; user 2 gets card
            // 1002, no fingers and an empty template.
            Console.WriteLine("SetCompleteUserInfo 1: " + device.SetCompleteUserInfo(1, "Ana", 1234, true, 0, 1001, 1, template, 0, null));
            Console.WriteLine("SetCompleteUserInfo 2: " + device.SetCompleteUserInfo(2, "Rui", 5678, true, 0, 1002, 0, new byte[0], 0, null));

            // Indices 0, 5 and 6 are UserID, CardNumber and Fingers in
            // AccessUtils.GenerateUserInformationTable, which is why row[6] can be cast to
            // DataTable.
            foreach (DataRow row in device.GetAllUserInfo().Rows)
                Console.WriteLine("GetAllUserInfo: user " + row[0] + ", card " + row[5] + ", " + ((DataTable)row[6]).Rows.Count + " finger(s)");

            Console.WriteLine("PresentCard 1001");
            // 1001 is user 1's card, while 9999 was given to no user above.
            Terminal.PresentCard(ip, 1001);
            Console.WriteLine("PresentCard 9999");
            Terminal.PresentCard(ip, 9999);

            // row[4] is the DateTime column of AccessUtils.GenerateGeneralLogTable.
            foreach (DataRow row in device.GetGeneralLogData(false, DateTime.Now, DateTime.Now).Rows)
                Console.WriteLine("GetGeneralLogData: user " + row[0] + " at " + row[4]);

            Console.WriteLine("CheckConnection: " + device.CheckConnection());
            Console.WriteLine("Disconnect: " + device.Disconnect());
        }
    }
}
