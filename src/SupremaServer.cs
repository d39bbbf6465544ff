using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace SupremaServer
{
    /// <summary>
    /// Servico a que os aparelhos em modo servidor (Biostar mode - Server) se ligam por TCP.
    /// </summary>
    public class SupremaServer
    {
        #region private attributes

        private readonly int _port;
        private TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        #endregion

        #region constructor

        /// <param name="port">Porta TCP onde o servico escuta</param>
        public SupremaServer(int port)
        {
            _port = port;
        }

        #endregion

        /// <summary>
        /// Indica se o servico esta a escutar.
        /// </summary>
        public bool startServer { get; private set; }

        /// <summary>
        /// Comeca a escutar na porta em todos os enderecos.
        /// </summary>
        public void startService()
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, _port);
                _listener.Start();
                startServer = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("SupremaServer startService: " + ex.Message);
                startServer = false;
            }
        }

        /// <summary>
        /// Verifica se o aparelho com o IP dado tem uma ligacao aberta ao servico.
        /// </summary>
        /// <param name="ip">IP do aparelho</param>
        /// <returns>TRUE se o aparelho estiver ligado, senao FALSE.</returns>
        public bool checkConnect(string ip)
        {
            try
            {
                while (_listener.Pending())
                    _clients.Add(_listener.AcceptTcpClient());

                _clients.RemoveAll(client =>
                {
                    bool closed = client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0;
                    if (closed)
                        client.Close();
                    return closed;
                });

                return _clients.Exists(client => ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() == ip);
            }
            catch (Exception ex)
            {
                Console.WriteLine("SupremaServer checkConnect: " + ex.Message);
                return false;
            }
        }
    }
}
