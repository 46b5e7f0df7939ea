/*
 * Keeps a TCP connection to an "address:port" endpoint and reads from it continuously. Connect
 * opens the socket and starts the receive chain. Each completion raises DataReceived with the
 * packet buffer and immediately begins the next receive. The chain stops when the socket is
 * closed, disconnected, or the peer ends the stream.
 */
using ZWave.Layers.Transport;
using System;
using System.Linq;
using System.Net.Sockets;

namespace ZWave.Layers.Transport
{
    public class SocketAsyncClient
    {

        IAsyncResult m_asynResult;
        public AsyncCallback pfnCallBack;
        public Socket m_socClient;
        public event EventHandler<SocketDataReceivedEventArgs> DataReceived;
        byte[] m_DataBuffer = new byte[10];

        String mConnectionString;

        public String ConnectionString
        {
            get { return mConnectionString; }
        }

        public Boolean Connected
        {
            get { return (m_socClient !=null && m_socClient.Connected) ; }
        }


        /// <summary>
        /// Split(':') uses only the first two parts. The address must be an IPv4 literal for
        /// IPAddress.Parse and this InterNetwork socket.
        /// </summary>
        public void Connect(String connectionString)
        {

            if (!String.IsNullOrEmpty(connectionString) && connectionString.Contains(":"))
            {

                var connectionStrings = connectionString.Split(':');
                // Stored before the connection attempt, so it reflects the last requested endpoint
                // even if connecting fails.
                mConnectionString = connectionString;

                try
                {

                    m_socClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    System.Net.IPAddress remoteIPAddress = System.Net.IPAddress.Parse(connectionStrings[0]);
                    // Convert.ToUInt16 throws for ports above 65535 or non-numeric text.
                    int port = Convert.ToUInt16(connectionStrings[1]);
                    System.Net.IPEndPoint remoteEndPoint = new System.Net.IPEndPoint(remoteIPAddress, port);
                    m_socClient.Connect(remoteEndPoint);



                    //Start listening to the data asynchronously
                    WaitForData();
                }
                catch (SocketException se)
                {
                    m_socClient.Close();
                    throw se;
                }
                catch (Exception ex)
                {
                    m_socClient.Close();
                    throw ex;
                }
            }
            else
            {
                throw new Exception( String.Format("Invalid connection string '{0}'.", connectionString));
            }
        }


        internal void WaitForData()
        {
            try
            {
                if (m_socClient != null)
                {
                    if (pfnCallBack == null)
                    {
                        // The callback delegate is created once and reused for every receive.
                        pfnCallBack = new AsyncCallback(OnDataReceived);
                    }
                    // A fresh Packet per receive. Its buffer holds one byte, so each completion
                    // delivers at most one byte.
                    Packet theSocPkt = new Packet();
                    theSocPkt.thisSocket = m_socClient;
                    // start listening to the data asynchronously
                    m_asynResult = m_socClient.BeginReceive(theSocPkt.dataBuffer, 0,
                                                            theSocPkt.dataBuffer.Length, SocketFlags.None, pfnCallBack, theSocPkt);
                }
            }
            catch (SocketException se)
            {
                System.Diagnostics.Debugger.Log(0, "1", string.Format("\nOnDataReceived: {0}\n", se.Message));
            }

        }


        internal void OnDataReceived(IAsyncResult asyn)
        {
            try
            {
                // get client socket from re-received packet
                Packet theSocPkt = (Packet)asyn.AsyncState;
                if (theSocPkt.thisSocket != null && theSocPkt.thisSocket.Connected)
                {
                    //end receive...
                    int bytesReceived = theSocPkt.thisSocket.EndReceive(asyn);
                    // Zero bytes means the peer closed the stream. No new receive is started,
                    // which ends the chain.
                    if (bytesReceived > 0)
                    {
                        if (DataReceived != null)
                        {
                            DataReceived(this, new SocketDataReceivedEventArgs(theSocPkt.dataBuffer));
                        }

                        //wait again ...
                        WaitForData();
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (SocketException se)
            {
                System.Diagnostics.Debugger.Log(0, "1", string.Format("\nOnDataReceived: {0}\n", se.Message));
            }
        }



        public void Close()
        {
            if (m_socClient != null)
            {

                m_socClient.Close();
                // Clearing the field makes Connected false and turns Send into a no-op. The caller
                // is then blocked for 800 ms.
                m_socClient = null;
                System.Threading.Thread.Sleep(800);
            }

        }

        public void Send(Byte[] buffer)
        {
            // Sends synchronously. Without a socket nothing is sent and no error is raised.
            if (m_socClient != null)
            {

                m_socClient.Send(buffer);
            }
        }




    }
}
