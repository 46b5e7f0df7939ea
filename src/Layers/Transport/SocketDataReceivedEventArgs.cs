/*
 * Event payload holding a byte array received from a socket; Data stays settable after
 * construction.
 */
using System;

namespace ZWave.Layers.Transport
{
	public class SocketDataReceivedEventArgs : EventArgs
	{
		public SocketDataReceivedEventArgs(byte[] data)
		{
			this.Data = data;
		}

		byte[] mData;
		public byte[] Data
		{
			get { return mData; }
			set { mData = value; }
		}
		
	}
}
