/*
 * Holds the port name and baud rate that identify a serial-port data source.
 */
using System;
using System.IO.Ports;

using ZWave.Enums;

namespace ZWave.Layers
{
    public class SerialPortDataSource : IDataSource
    {



        public String SourceName
        {
            get;
            set;

        }



        public BaudRates BaudRate
        {
            get;
            set;

        } 







    }
}
