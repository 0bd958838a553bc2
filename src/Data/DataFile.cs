/*
 * Loads and saves a MemoryMap as a file, and picks the format only by the name. A name ending in
 * .hex, in any case, is read and written as Intel HEX records; anything else is a flat binary
 * image. Reading HEX keeps a base address set by 02 and 04 records and adds it to each data
 * record's 16-bit address. Saving walks the map's regions, so a binary image runs from the lowest
 * held byte to the highest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garroro.Data
{
    /// <summary>
    ///     A memory image in a file: Intel HEX where the name ends in .hex, else raw binary from
    ///     address 0.
    /// </summary>
    public class DataFile
    {
        public MemoryMap MemoryMap { get; }

        public DataFile(MemoryMap memoryMap)
        {
            MemoryMap = memoryMap;
        }

        public DataFile(string fileName)
        {
            MemoryMap = new();
            if (IsIntelHex(fileName))
            {
                ReadIntelHex(fileName);
            }
            else
            {
                // A binary file holds no addresses, so its first byte goes to 0 and every byte is
                // marked held.
                MemoryMap.Insert(address: 0, data: File.ReadAllBytes(fileName), implemented: null);
            }
        }

        public void Save(string fileName)
        {
            List<MemoryRegion> regions = MemoryMap.Regions;
            if (IsIntelHex(fileName))
            {
                File.WriteAllLines(fileName, IntelHexRecords(regions));
            }
            else if (regions.Count == 0)
            {
                // With no regions there is no lowest address to start from, so an empty map is
                // written as an empty file.
                File.WriteAllBytes(fileName, Array.Empty<byte>());
            }
            else
            {
                // One buffer from the lowest to the highest byte held reads the gaps as 0xFF.
                MemoryRegion whole = MemoryRegion.FromStartAndEndAddresses(regions[0].StartAddress, regions[^1].EndAddress);
                File.WriteAllBytes(fileName, MemoryMap.Fetch(whole).Data);
            }
        }

        private static bool IsIntelHex(string fileName)
        {
            return fileName.EndsWith(".hex", StringComparison.OrdinalIgnoreCase);
        }

        private void ReadIntelHex(string fileName)
        {
            // Stays 0 until a 02 or 04 record sets it, so a file with only data records loads at
            // its plain 16-bit addresses.
            uint baseAddress = 0;
            string[] lines = File.ReadAllLines(fileName);
            for (int n = 1; n <= lines.Length; n++)
            {
                string line = lines[n - 1].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                // A record is ':' then hex pairs: count, address (2), type, data, checksum.
                byte[] record = line.StartsWith(':') ? Convert.FromHexString(line[1..]) : Array.Empty<byte>();
                // The count byte must match the rest of the record, e.g. a count of 3 needs 8
                // bytes in all.
                if (record.Length < 5 || record.Length != record[0] + 5)
                {
                    throw new FormatException($"Line {n} of \"{fileName}\" is not an Intel HEX record.");
                }
                // The checksum byte makes all bytes of a record sum to 0 modulo 256, so any other
                // sum means a damaged line.
                if (record.Sum(value => value) % 256 != 0)
                {
                    throw new FormatException($"Checksum error in line {n} of \"{fileName}\".");
                }

                byte[] data = record[4..^1];
                // Only the 02 and 04 cases below read this big-endian value.
                uint value16 = data.Length >= 2 ? (uint)(data[0] << 8 | data[1]) : 0;
                switch (record[3])
                {
                    case 0x00:
                        MemoryMap.Insert(baseAddress + (uint)(record[1] << 8 | record[2]), data, null);
                        break;
                    case 0x01:
                        // The end record stops reading, so any lines after it are ignored.
                        return;
                    case 0x02:
                        // A segment base is the value times 16: 0x2000 gives 0x20000, so a data
                        // record at 0x0010 lands at 0x20010.
                        baseAddress = value16 << 4;
                        break;
                    case 0x04:
                        // A linear base supplies the upper 16 address bits.
                        baseAddress = value16 << 16;
                        break;
                    case 0x03:
                    case 0x05:
                        // A start address has no place in a memory image.
                        break;
                    default:
                        throw new FormatException($"Unknown record type {record[3]:X2} in line {n} of \"{fileName}\".");
                }
            }
        }

        /// <summary>
        ///     Data records of up to 16 bytes that never cross a 64 KiB boundary, a 04 record whenever
        ///     the upper 16 address bits change, and the 01 end record.
        /// </summary>
        private IEnumerable<string> IntelHexRecords(List<MemoryRegion> regions)
        {
            // Starting at 0 means addresses below 0x10000 need no 04 record.
            uint upper = 0;
            foreach (MemoryRegion region in regions)
            {
                byte[] data = MemoryMap.Fetch(region).Data;
                long address = region.StartAddress;
                for (int i = 0; i < data.Length;)
                {
                    if (address >> 16 != upper)
                    {
                        upper = (uint)(address >> 16);
                        yield return Record(0x04, 0, new[] { (byte)(upper >> 8), (byte)upper });
                    }
                    // Capped at 16, at the bytes left and at the distance to the next 64 KiB
                    // boundary. For 5 bytes from 0xFFFE this gives 2 now, and 3 more after the new
                    // 04 record.
                    int count = (int)Math.Min(Math.Min(16, data.Length - i), 0x10000 - (address & 0xFFFF));
                    yield return Record(0x00, (ushort)address, data[i..(i + count)]);
                    address += count;
                    i += count;
                }
            }
            yield return Record(0x01, 0, Array.Empty<byte>());
        }

        private static string Record(byte type, ushort address, byte[] data)
        {
            byte[] record = new byte[data.Length + 5];
            record[0] = (byte)data.Length;
            record[1] = (byte)(address >> 8);
            record[2] = (byte)address;
            record[3] = type;
            data.CopyTo(record, 4);
            // The checksum is the two's complement of the sum of the other bytes, so the whole
            // record sums to 0, as ReadIntelHex checks.
            record[^1] = (byte)-record.Sum(value => value);
            return ":" + Convert.ToHexString(record);
        }
    }
}
