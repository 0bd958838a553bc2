using System;
using System.Text;

namespace Garroro.Data
{
    /// <summary>
    ///     A copy of memory: the bytes and, for each, whether the map held it. A byte the map does
    ///     not hold reads 0xFF, as erased flash does.
    /// </summary>
    public class DataBuffer
    {
        public byte[] Data { get; }
        public bool[] Implemented { get; }
        public int Size => Data.Length;

        /// <summary>
        ///     The region the buffer was read from; null for a buffer made from data.
        /// </summary>
        public MemoryRegion Region { get; }

        public DataBuffer(MemoryRegion region, MemoryMap memoryMap)
        {
            Region = region;
            Data = new byte[region.Size];
            Implemented = new bool[region.Size];
            for (long i = 0; i < region.Size; i++)
            {
                Implemented[i] = memoryMap.TryRead((uint)(region.StartAddress + i), out byte value);
                Data[i] = Implemented[i] ? value : (byte)0xFF;
            }
        }

        private DataBuffer(byte[] data)
        {
            Data = data;
            Implemented = new bool[data.Length];
            Array.Fill(Implemented, true);
        }

        public static DataBuffer RandomDataBuffer(long size)
        {
            byte[] data = new byte[size];
            Random.Shared.NextBytes(data);
            return new DataBuffer(data);
        }

        public static DataBuffer FromAscii(string text)
        {
            return new DataBuffer(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        ///     Reads pairs of hex digits such as "DEADBEEF"; anything else throws with a message.
        /// </summary>
        public static DataBuffer FromHexString(string hex)
        {
            return new DataBuffer(Convert.FromHexString(hex));
        }

        public void ReverseBytes()
        {
            Array.Reverse(Data);
            Array.Reverse(Implemented);
        }

        /// <summary>
        ///     Reverses the order of the bits within each byte.
        /// </summary>
        public void ReverseBits()
        {
            for (int i = 0; i < Data.Length; i++)
            {
                int reversed = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    reversed |= ((Data[i] >> bit) & 1) << (7 - bit);
                }
                Data[i] = (byte)reversed;
            }
        }

        public void Invert()
        {
            for (int i = 0; i < Data.Length; i++)
            {
                Data[i] = (byte)~Data[i];
            }
        }
    }
}
