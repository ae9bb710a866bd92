/*
 * Stand-in for the NModbus package, which no registry reachable here serves: a Modbus TCP master
 * with the four calls the tester makes. Each request ADU (MBAP header with a rising transaction id,
 * unit id, PDU) goes out in one Write; the reply is read header first and then its length, and is
 * checked for its transaction id and function code. An exception reply is thrown as SlaveException.
 */
using NModbus.IO;

namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        Task WriteMultipleCoilsAsync(byte slaveAddress, ushort startAddress, bool[] data);
        Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data);
        Task<bool[]> ReadInputsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
    }

    public interface IModbusFactory
    {
        IModbusMaster CreateIpMaster(IStreamResource streamResource);
    }

    public class ModbusFactory : IModbusFactory
    {
        public IModbusMaster CreateIpMaster(IStreamResource streamResource) => new ModbusIpMaster(streamResource);
    }

    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Modbus exception reply: function 0x{functionCode:X2}, exception code {exceptionCode}.")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }

        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }
    }

    internal sealed class ModbusIpMaster : IModbusMaster
    {
        private readonly IStreamResource transport;
        private readonly object sync = new object();
        private ushort transactionId;

        public ModbusIpMaster(IStreamResource transport) => this.transport = transport;

        public Task WriteMultipleCoilsAsync(byte slaveAddress, ushort startAddress, bool[] data)
        {
            byte[] packed = new byte[(data.Length + 7) / 8];
            for (int i = 0; i < data.Length; i++)
                if (data[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            byte[] pdu = [0x0F, Hi(startAddress), Lo(startAddress), Hi(data.Length), Lo(data.Length), (byte)packed.Length, .. packed];
            return Task.Run(() => CheckEcho(Exchange(slaveAddress, pdu), pdu));
        }

        public Task WriteMultipleRegistersAsync(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] values = data.SelectMany(v => new[] { Hi(v), Lo(v) }).ToArray();
            byte[] pdu = [0x10, Hi(startAddress), Lo(startAddress), Hi(data.Length), Lo(data.Length), (byte)values.Length, .. values];
            return Task.Run(() => CheckEcho(Exchange(slaveAddress, pdu), pdu));
        }

        public Task<bool[]> ReadInputsAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] pdu = [0x02, Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints)];
            return Task.Run(() =>
            {
                byte[] data = ReadData(Exchange(slaveAddress, pdu), (numberOfPoints + 7) / 8);
                return Enumerable.Range(0, numberOfPoints).Select(i => (data[i / 8] & (1 << (i % 8))) != 0).ToArray();
            });
        }

        public Task<ushort[]> ReadInputRegistersAsync(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] pdu = [0x04, Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints)];
            return Task.Run(() =>
            {
                byte[] data = ReadData(Exchange(slaveAddress, pdu), numberOfPoints * 2);
                return Enumerable.Range(0, numberOfPoints).Select(i => (ushort)((data[2 * i] << 8) | data[2 * i + 1])).ToArray();
            });
        }

        public void Dispose() => transport.Dispose();

        // Sends one request and returns the reply PDU (function code onwards).
        private byte[] Exchange(byte unit, byte[] pdu)
        {
            lock (sync)
            {
                transactionId = (ushort)(transactionId == ushort.MaxValue ? 1 : transactionId + 1);
                ushort tid = transactionId;
                byte[] adu = [Hi(tid), Lo(tid), 0, 0, Hi(pdu.Length + 1), Lo(pdu.Length + 1), unit, .. pdu];
                transport.DiscardInBuffer();
                transport.Write(adu, 0, adu.Length);

                byte[] header = ReadExactly(6);
                int length = (header[4] << 8) | header[5];
                if (length < 2) throw new IOException($"Modbus reply length {length} is too short.");
                byte[] body = ReadExactly(length);
                ushort replyTid = (ushort)((header[0] << 8) | header[1]);
                if (replyTid != tid) throw new IOException($"Modbus reply transaction {replyTid} does not match request {tid}.");
                byte function = body[1];
                if (function == (pdu[0] | 0x80))
                    throw new SlaveException(pdu[0], body.Length > 2 ? body[2] : (byte)0);
                if (function != pdu[0]) throw new IOException($"Modbus reply function 0x{function:X2} does not match request 0x{pdu[0]:X2}.");
                return body.Skip(1).ToArray();
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = transport.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("The Modbus connection was closed.");
                read += n;
            }
            return buffer;
        }

        private static byte[] ReadData(byte[] reply, int expected)
        {
            if (reply.Length < 2 || reply[1] != expected || reply.Length - 2 < expected)
                throw new IOException($"Modbus reply byte count does not match: expected {expected}.");
            return reply.Skip(2).ToArray();
        }

        private static void CheckEcho(byte[] reply, byte[] request)
        {
            if (reply.Length < 5 || !reply.Take(5).SequenceEqual(request.Take(5)))
                throw new IOException("Modbus write reply does not echo the request's address and quantity.");
        }

        private static byte Hi(int value) => (byte)(value >> 8);
        private static byte Lo(int value) => (byte)value;
    }
}
