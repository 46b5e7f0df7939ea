using System.Net.Sockets;


namespace ZWave.Layers.Transport
{
    //transfer object between client and server
    public class Packet
    {
        /// <summary>
        /// socket of client
        /// </summary>
        public Socket thisSocket;
        /// <summary>
        /// data buffer
        /// </summary>
        public byte[] dataBuffer = new byte[1];
    }        
}
