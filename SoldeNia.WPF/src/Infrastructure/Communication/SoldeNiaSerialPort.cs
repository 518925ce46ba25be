/*
 * Adapts SerialPort to ISerialPort: each interface member is implemented explicitly and forwards
 * to the inherited SerialPort member, and the port's DataReceived event is re-raised through a
 * plain EventHandler event.
 */
using System;
using System.IO.Ports;

namespace SoldeNia.WPF.Infrastructure.Communication
{
    public class SoldeNiaSerialPort : SerialPort, ISerialPort, IDisposable
    {
        int ISerialPort.BaudRate
        {
            get => BaudRate;
            set => BaudRate = value;
        }

        bool ISerialPort.DtrEnable
        {
            get => DtrEnable;
            set => DtrEnable = value;
        }

        bool ISerialPort.IsOpen => IsOpen;

        string ISerialPort.PortName
        {
            get => PortName;
            set => PortName = value;
        }

        bool ISerialPort.RtsEnable
        {
            get => RtsEnable;
            set => RtsEnable = value;
        }

        public SoldeNiaSerialPort() : base()
        {
            // Each base DataReceived is re-raised on the new event with this object as sender and
            // the original event args, on the thread SerialPort raised it.
            base.DataReceived += (s, e) => DataReceived?.Invoke(this, e);
        }

        void ISerialPort.Close()
        {
            Close();
        }

        void ISerialPort.DiscardInBuffer()
        {
            DiscardInBuffer();
        }

        void ISerialPort.Open()
        {
            Open();
        }

        string ISerialPort.ReadExisting() => ReadExisting();
        new public event EventHandler DataReceived;
        void ISerialPort.Write(string data)
        {
            Write(data);
        }
    }
}
