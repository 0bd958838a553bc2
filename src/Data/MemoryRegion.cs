namespace Garroro.Data
{
    /// <summary>
    ///     A run of addresses in the 32-bit address space.
    /// </summary>
    public class MemoryRegion
    {
        public uint StartAddress { get; }

        /// <summary>
        ///     The number of addresses; long, because the whole address space holds 2^32.
        /// </summary>
        public long Size { get; }

        /// <summary>
        ///     The last address, inclusive. For an empty region it is the one before the start, so
        ///     that EndAddress + 1 is again the start.
        /// </summary>
        public uint EndAddress => (uint)(StartAddress + Size - 1);

        public bool Empty => Size == 0;

        private MemoryRegion(uint startAddress, long size)
        {
            StartAddress = startAddress;
            Size = size;
        }

        public static MemoryRegion FromStartAddressAndSize(uint startAddress, long size)
        {
            return new MemoryRegion(startAddress, size);
        }

        public static MemoryRegion FromStartAndEndAddresses(uint startAddress, uint endAddress)
        {
            return new MemoryRegion(startAddress, (long)endAddress - startAddress + 1);
        }
    }
}
