using System.Collections.Generic;
using System.Linq;

namespace Garroro.Data
{
    /// <summary>
    ///     A sparse memory image: each address 0..0xFFFFFFFF holds a byte or nothing.
    /// </summary>
    public class MemoryMap
    {
        private SortedDictionary<uint, byte> bytes = new();

        /// <summary>
        ///     The runs of consecutive addresses that hold a byte, lowest first.
        /// </summary>
        public List<MemoryRegion> Regions
        {
            get
            {
                List<MemoryRegion> regions = new();
                long start = -1;
                long previous = -1;
                foreach (uint address in bytes.Keys)
                {
                    if (start < 0 || address != previous + 1)
                    {
                        if (start >= 0)
                        {
                            regions.Add(MemoryRegion.FromStartAndEndAddresses((uint)start, (uint)previous));
                        }
                        start = address;
                    }
                    previous = address;
                }
                if (start >= 0)
                {
                    regions.Add(MemoryRegion.FromStartAndEndAddresses((uint)start, (uint)previous));
                }
                return regions;
            }
        }

        /// <summary>
        ///     Reads the byte at an address, if the map holds one.
        /// </summary>
        internal bool TryRead(uint address, out byte value)
        {
            return bytes.TryGetValue(address, out value);
        }

        /// <summary>
        ///     Writes data over its whole range: bytes marked implemented (all where implemented is
        ///     null) are set, the others removed. Bytes that would pass 0xFFFFFFFF are dropped.
        /// </summary>
        public void Insert(uint address, byte[] data, bool[] implemented)
        {
            for (long i = 0; i < data.Length && address + i <= uint.MaxValue; i++)
            {
                uint target = (uint)(address + i);
                if (implemented is null || implemented[i])
                {
                    bytes[target] = data[i];
                }
                else
                {
                    bytes.Remove(target);
                }
            }
        }

        public void Insert(uint address, DataBuffer dataBuffer)
        {
            Insert(address, dataBuffer.Data, dataBuffer.Implemented);
        }

        /// <summary>
        ///     Puts a buffer read by Fetch back at the addresses it was read from.
        /// </summary>
        public void Insert(DataBuffer dataBuffer)
        {
            Insert(dataBuffer.Region.StartAddress, dataBuffer);
        }

        public DataBuffer Fetch(MemoryRegion region)
        {
            return new DataBuffer(region, this);
        }

        /// <summary>
        ///     Removes the bytes in the region; nothing is shifted.
        /// </summary>
        public void Delete(MemoryRegion region)
        {
            bytes = new(bytes.Where(entry => !Contains(region, entry.Key)).ToDictionary());
        }

        /// <summary>
        ///     Removes the bytes outside the region.
        /// </summary>
        public void Crop(MemoryRegion region)
        {
            bytes = new(bytes.Where(entry => Contains(region, entry.Key)).ToDictionary());
        }

        /// <summary>
        ///     Moves every byte down (adds the offset) or, with moveUp, up (subtracts it); bytes pushed
        ///     outside 0..0xFFFFFFFF are dropped.
        /// </summary>
        public void OffsetAllData(uint offset, bool moveUp)
        {
            SortedDictionary<uint, byte> moved = new();
            foreach (var (address, value) in bytes)
            {
                long target = moveUp ? (long)address - offset : (long)address + offset;
                if (target >= 0 && target <= uint.MaxValue)
                {
                    moved[(uint)target] = value;
                }
            }
            bytes = moved;
        }

        private static bool Contains(MemoryRegion region, uint address)
        {
            return !region.Empty && address >= region.StartAddress && address <= region.EndAddress;
        }
    }
}
