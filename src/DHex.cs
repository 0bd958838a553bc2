/*
 * Runs a command-line hex editor whose state is held in static properties shared by every command
 * handler: a memory map of data, a cursor address, a selection range, a copy buffer and CRC
 * settings. Main builds the logger and CLI, checks the product license, and then hands the
 * arguments to the CLI. The CLI runs the public methods marked with Handler attributes. Most
 * handlers read or change the cursor and selection left by earlier ones, so a command line such as
 * "--sel 0 15 --copy --cur 256 --paste" only works in that order. The exit code is the number of
 * errors logged.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

using Garroro.Windows.SoftwareProduct;
using Garroro.Data;
using Garroro.Properties;
using Garroro.Numbers;
using System.Threading;

namespace Garroro
{
    internal static class DHex
    {
        /// <summary>
        /// Set once in Main before any command runs; only its licensing state is read here.
        /// </summary>
        internal static Product Product { get; private set; }
        /// <summary>
        /// Created first in Main because the CLI constructor takes it. Its ErrorCount becomes the
        /// process exit code.
        /// </summary>
        internal static Logger Logger { get; private set; }

        #region Data
        /// <summary>
        /// Replaced whole by --load and --clear. Handlers read the property each time rather than
        /// keeping a reference.
        /// </summary>
        internal static MemoryMap MemoryMap { get; set; } = new();
        /// <summary>
        /// Starts empty at address 0, so commands that work on the selection see zero bytes until
        /// --sel is given.
        /// </summary>
        internal static MemoryRegion SelectionRange { get; set; } = MemoryRegion.FromStartAddressAndSize(0U, 0);
        /// <summary>
        /// Insertion point for --paste, --text, --hex and --crc-paste, each of which moves it past
        /// the bytes it inserted.
        /// </summary>
        internal static uint CursorAddress { get; set; } = 0U;
        /// <summary>
        /// Null until --copy or --cut runs.
        /// </summary>
        internal static DataBuffer CopyData { get; set; }
        #endregion

        #region CRC_Data
        /// <summary>
        /// Default settings match CRC-32/ISO-HDLC: polynomial 0x04C11DB7, initial value and XorOut
        /// all ones, reflected. --crc-conf replaces them.
        /// </summary>
        internal static CRC CRC_Method { get; set; } = new CRC32(0x04C11DB7, 0xFFFFFFFF, true, 0xFFFFFFFF);
        /// <summary>
        /// Hex text of the last --crc result. It stays null until then and is parsed back into
        /// bytes by --crc-paste.
        /// </summary>
        internal static string CRC_Computed { get; set; }
        #endregion

        #region User Interface
        /// <summary>
        ///     Entry point.
        /// </summary>
        /// <param name="args">Command-line arguments.</param>
        /// <returns>Number of errors produced.</returns>
        private static int Main(string[] args)
        {
            Logger = new(Console.Out, Logger.Verbosity.All, useColor: true);
            // The CLI receives this type, whose handler methods carry the option names and help
            // text in their Handler and Parameter attributes.
            CLI cli = new(typeof(DHex), Logger);

            string secretKey = "YOUR_PRODUCT_SECRET_KEY";
            Product = new Product(Assembly.GetExecutingAssembly(), Constants.CompilationTimestampUtc, secretKey, "HexEditor");

            // Without an activated license the program only prints a notice and waits 30 seconds.
            // It then processes the command line as usual.
            if (!Product.LicensingEngine.IsActivated)
            {
                Console.WriteLine("No active license found for this software. To attain a license, please visit:");
                Console.WriteLine();
                Console.WriteLine("\t\thttps://softwarevendor.example/products/HexEditor.php");
                Console.WriteLine();

                // Counts down from 30 to 1, one second per step. The carriage return rewrites the
                // same line, and the trailing spaces clear leftover characters when the number
                // drops from two digits to one.
                for (int sec = 30; sec > 0; sec--)
                {
                    string secondsStr = sec == 1 ? "second" : "seconds";
                    Console.Write($"Resuming in {sec} {secondsStr}...   \r");
                    Thread.Sleep(1000);
                }
                // Thirty spaces cover the longest countdown text, "Resuming in 30 seconds..." plus
                // three spaces (28 characters), so the line is blank before normal output starts.
                Console.Write(new string(' ', 30) + "\r");
            }

            try
            {
                // An exception escaping here is logged as an error instead of ending the process,
                // so it still counts toward the returned exit code.
                cli.ProcessCommandLine(args);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            // Returns 0 when nothing was logged as an error.
            return Logger.ErrorCount;
        }
        #endregion

        #region Console Interface
        [Handler("Change the cursor address.", "--cur, --cursor")]
        public static void ChangeCursorAddress(
            [Parameter("The new cursor address.")]
            uint cursorAddress
        )
        {
            // No check is made against the loaded data; any 32-bit address is accepted.
            CursorAddress = cursorAddress;
        }

        [Handler("Change the selection range.", "--sel, --select")]
        public static void ChangeSelectionRange(
            [Parameter("The selection range start address.")]
            uint startAddress,
            [Parameter("The selection range end address.")]
            uint endAddress
        )
        {
            // Both ends are inclusive, matching the start + size - 1 end used in --off and --mv,
            // so "--sel 16 16" selects one byte.
            if (endAddress < startAddress)
            {
                throw new Exception("End address can not be smaller than start address.");
            }

            SelectionRange = MemoryRegion.FromStartAndEndAddresses(startAddress, endAddress);
        }

        [Handler("Delete all data within the selection range.", "--del, --delete")]
        public static void Delete()
        {
            // The cursor and selection are left unchanged after the delete.
            MemoryMap.Delete(SelectionRange);
        }

        [Handler("Crop the data to the selection range", "--crop")]
        public static void Crop()
        {
            MemoryMap.Crop(SelectionRange);
        }

        [Handler("Fill all data in the selection range with the specified byte.", "--fill")]
        public static void Fill(
            [Parameter("The fill byte.")]
            byte fillByte
        )
        {
            // The buffer has the selection's size, so an empty selection inserts a zero-length
            // array.
            byte[] data = new byte[SelectionRange.Size];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = fillByte;
            }

            MemoryMap.Insert(address: SelectionRange.StartAddress, data: data, implemented: null);
        }

        [Handler("Fill all data in the selection range with random data.", "--rnd, --rand, --random")]
        public static void Random()
        {
            DataBuffer randomData = DataBuffer.RandomDataBuffer(SelectionRange.Size);
            MemoryMap.Insert(address: SelectionRange.StartAddress, dataBuffer: randomData);
        }

        [Handler("Reverse the order of bytes in the selection range.", "--reverse-bytes")]
        public static void ReverseBytes()
        {
            // Reads the selected bytes into a buffer, changes them, and inserts them back at the
            // selection start. --reverse-bits and --invert follow the same pattern, passing back
            // the buffer's Implemented data along with the bytes.
            DataBuffer dataBuffer = new(SelectionRange, MemoryMap);
            dataBuffer.ReverseBytes();
            MemoryMap.Insert(address: SelectionRange.StartAddress, data: dataBuffer.Data, implemented: dataBuffer.Implemented);
        }

        [Handler("Reverse the order of bits in the selection range.", "--reverse-bits")]
        public static void ReverseBits()
        {
            DataBuffer dataBuffer = new(SelectionRange, MemoryMap);
            dataBuffer.ReverseBytes();
            dataBuffer.ReverseBits();
            MemoryMap.Insert(address: SelectionRange.StartAddress, data: dataBuffer.Data, implemented: dataBuffer.Implemented);
        }

        [Handler("Invert all bits in the selection range.", "--inv, --invert")]
        public static void Invert()
        {
            DataBuffer dataBuffer = new(SelectionRange, MemoryMap);
            dataBuffer.Invert();
            MemoryMap.Insert(address: SelectionRange.StartAddress, data: dataBuffer.Data, implemented: dataBuffer.Implemented);
        }

        [Handler("Move all data in memory by a specified offset.", "--off, --offset")]
        public static void Offset(
            [Parameter("The number of bytes to offset the data in the file.")]
            uint offset,
            [Parameter("If true, move up; otherwise, move down.")]
            bool moveUp = false
        )
        {
            // The new addresses are computed as long so a shift past 0 or 0xFFFFFFFF can be
            // detected before clamping. For example, cursor 0x10 moved up by 0x20 gives -0x10,
            // which is clamped to 0.
            long newCursorAddress = CursorAddress;
            long newSelectionStartAddress = SelectionRange.StartAddress;
            // The end is taken from start and size, so an empty selection at 0 ends at -1 and not
            // at the wrapped 0xFFFFFFFF.
            long newSelectionEndAddress = SelectionRange.StartAddress + SelectionRange.Size - 1;
            if (moveUp)
            {
                newCursorAddress -= offset;
                newSelectionStartAddress -= offset;
                newSelectionEndAddress -= offset;
            }
            else
            {
                newCursorAddress += offset;
                newSelectionStartAddress += offset;
                newSelectionEndAddress += offset;
            }

            // The map shifts its own data. Cursor and selection are then moved by the same amount
            // so they still point at the same bytes.
            MemoryMap.OffsetAllData(offset, moveUp);

            CursorAddress = (uint)Math.Max(Math.Min(newCursorAddress, 0xFFFFFFFF), 0);
            // A selection pushed wholly below 0 becomes one byte at 0, and one pushed wholly above
            // 0xFFFFFFFF becomes one byte at 0xFFFFFFFF.
            if (newSelectionStartAddress < 0 && newSelectionEndAddress < 0)
            {
                SelectionRange = MemoryRegion.FromStartAddressAndSize(0U, 1);
            }
            else if (newSelectionStartAddress > 0xFFFFFFFF && newSelectionEndAddress > 0xFFFFFFFF)
            {
                SelectionRange = MemoryRegion.FromStartAddressAndSize(0xFFFFFFFF, 1);
            }
            else
            {
                // A selection that is only partly out of range is clipped. For example, 0x10-0x2F
                // moved up by 0x20 gives -0x10..0x0F, which becomes 0x00-0x0F.
                newSelectionStartAddress = Math.Max(Math.Min(newSelectionStartAddress, 0xFFFFFFFF), 0);
                newSelectionEndAddress = Math.Max(Math.Min(newSelectionEndAddress, 0xFFFFFFFF), 0);
                SelectionRange = MemoryRegion.FromStartAndEndAddresses((uint)newSelectionStartAddress, (uint)newSelectionEndAddress);
            }
        }

        [Handler("Move the data in the selection rage by a specified offset.", "--mv, --move")]
        public static void Move(
            [Parameter("The number of bytes to offset the data in the selection range.")]
            uint offset,
            [Parameter("If true, move up; otherwise, move down.")]
            bool moveUp = false
        )
        {
            long newSelectionStartAddr = SelectionRange.StartAddress;
            long newCursorAddr = CursorAddress;
            // selectionRange keeps the original block for the final delete. remainingRange is
            // narrowed to the part of the block that still fits after the shift.
            MemoryRegion selectionRange = SelectionRange;
            MemoryRegion remainingRange = SelectionRange;
            long newDataRangeStart = selectionRange.StartAddress;
            long newDataRangeEnd = selectionRange.StartAddress + selectionRange.Size - 1;

            if (moveUp)
            {
                newSelectionStartAddr -= offset;
                newCursorAddr -= offset;
                newDataRangeStart -= offset;
                newDataRangeEnd -= offset;
            }
            else
            {
                newSelectionStartAddr += offset;
                newCursorAddr += offset;
                newDataRangeEnd += offset;
                newDataRangeStart += offset;
            }

            // Below 0 the block is clipped at its start. Above 0xFFFFFFFF it is clipped at its
            // end. In both directions a block that falls entirely outside is only deleted.
            if (newDataRangeStart < 0)
            {
                if (newDataRangeEnd < 0)
                {
                    // Nothing of the selection stays addressable, so its data is only deleted and
                    // the selection is left empty at the cursor.
                    Delete();
                    CursorAddress = 0U;
                    SelectionRange = MemoryRegion.FromStartAddressAndSize(CursorAddress, 0);
                    return;
                }
                else
                {
                    remainingRange = MemoryRegion.FromStartAndEndAddresses((uint)(selectionRange.StartAddress - newDataRangeStart), remainingRange.EndAddress);
                    newDataRangeStart = 0;
                    newSelectionStartAddr = 0;
                    newCursorAddr = Math.Max(0, newCursorAddr);
                }
            }
            else if (newDataRangeEnd >= 0x100000000)
            {
                if (newDataRangeStart >= 0x100000000)
                {
                    Delete();
                    CursorAddress = 0xFFFFFFFF;
                    SelectionRange = MemoryRegion.FromStartAddressAndSize(CursorAddress, 0);
                    return;
                }
                else
                {
                    // The overflow beyond 0xFFFFFFFF is cut from the end of the source range. For
                    // example, a new end of 0x100000005 trims 6 bytes, and the new block ends at
                    // 0xFFFFFFFF.
                    remainingRange = MemoryRegion.FromStartAndEndAddresses(remainingRange.StartAddress, remainingRange.EndAddress - (uint)(newDataRangeEnd - 0xFFFFFFFF));
                    newDataRangeEnd = 0xFFFFFFFF;
                    newCursorAddr = Math.Min(0xFFFFFFFF, newCursorAddr);
                }
            }

            // The kept bytes are read into movedData before the whole original block is deleted.
            // Reading after the delete would lose the data being moved.
            SelectionRange = remainingRange;
            DataBuffer movedData = new(SelectionRange, MemoryMap);
            MemoryMap.Delete(MemoryRegion.FromStartAddressAndSize(selectionRange.StartAddress, selectionRange.Size));
            // The selection follows the moved block to its new addresses.
            SelectionRange = MemoryRegion.FromStartAndEndAddresses((uint)newDataRangeStart, (uint)newDataRangeEnd);
            // The cursor may leave the address space even when the selection stays inside it, so
            // it is clamped as in --off.
            CursorAddress = (uint)Math.Max(Math.Min(newCursorAddr, 0xFFFFFFFF), 0);

            // Inserts at the shifted start, which is 0 when the block was clipped at the bottom.
            MemoryMap.Insert((uint)newSelectionStartAddr, movedData);
        }

        [Handler("Copy data in the selection range to the copy memory.", "--cpy, --copy")]
        public static void Copy()
        {
            CopyData = new(SelectionRange, MemoryMap);
        }

        [Handler("Cut data in the selection range and transfer it to the copy memory.", "--cut")]
        public static void Cut()
        {
            // Read before deleting, so the cut bytes are still held in CopyData.
            CopyData = new(SelectionRange, MemoryMap);
            MemoryMap.Delete(SelectionRange);
        }

        [Handler("Paste the data in the copy memory to the cursor address.", "--paste")]
        public static void Paste()
        {
            // Needs CopyData from an earlier --copy or --cut; it is used here without a null
            // check.
            MemoryMap.Insert(CursorAddress, CopyData.Data, CopyData.Implemented);
            // The pasted bytes become the selection, and the cursor moves just past them, so
            // repeated pastes append. For example, 4 bytes at 0x100 select 0x100-0x103 and leave
            // the cursor at 0x104.
            SelectionRange = MemoryRegion.FromStartAddressAndSize(CursorAddress, CopyData.Size);
            CursorAddress = SelectionRange.EndAddress + 1;
        }

        [Handler("Place text at the cursor address.", "--text")]
        public static void Text(
            [Parameter("The text to place at the cursor address.")]
            string data
        )
        {
            // The text is turned into bytes by DataBuffer.FromAscii. Selection and cursor then
            // move the same way as after --paste.
            DataBuffer textData = DataBuffer.FromAscii(data);
            MemoryMap.Insert(CursorAddress, textData);
            SelectionRange = MemoryRegion.FromStartAddressAndSize(CursorAddress, textData.Size);
            CursorAddress = SelectionRange.EndAddress + 1;
        }

        [Handler("Place hex data at the cursor address.", "--hex")]
        public static void Hex(
            [Parameter("The hex data to place at the cursor address.")]
            string data
        )
        {
            // The argument is parsed by DataBuffer.FromHexString, with the same selection and
            // cursor update as --text.
            DataBuffer hexData = DataBuffer.FromHexString(data);
            MemoryMap.Insert(CursorAddress, hexData);
            SelectionRange = MemoryRegion.FromStartAddressAndSize(CursorAddress, hexData.Size);
            CursorAddress = SelectionRange.EndAddress + 1;
        }

        [Handler("Configure CRC computation properties. Default CRC method is CRC-32/ISO-HDLC.", "--crc-conf")]
        public static void CRC_Config(
            [Parameter("The CRC type (valid types: CRC8, CRC16, CRC32, CRC64).")]
            string crcType,
            [Parameter("The CRC polynomial.")]
            ulong polynomial,
            [Parameter("The CRC initial value.")]
            ulong initialValue,
            [Parameter("The CRC XorOut property.")]
            ulong xorOut,
            [Parameter("The CRC reflected property.")]
            bool reflected
        )
        {
            // Normalizing the name lets "CRC32" and " crc32 " both match.
            crcType = crcType.Trim().ToLower();
            // Finds the largest value the chosen width can hold. An unknown type throws here,
            // before CRC_Method is touched, so the previous settings stay in force.
            ulong max = crcType switch
            {
                "crc8" => byte.MaxValue,
                "crc16" => ushort.MaxValue,
                "crc32" => uint.MaxValue,
                "crc64" => ulong.MaxValue,
                _ => throw new Exception("Unrecognized CRC type: \"" + crcType + "\"."),
            };
            // Values are checked against the width so the narrowing casts below cannot drop high
            // bits. For example, crc8 with polynomial 0x107 is rejected.
            if (polynomial > max)
            {
                throw new Exception($"Maximum polynomial for CRC type \"{crcType}\" is 0x{max:X}");
            }
            if (initialValue > max)
            {
                throw new Exception($"Maximum initial value for CRC type \"{crcType}\" is 0x{max:X}");
            }
            if (xorOut > max)
            {
                throw new Exception($"Maximum XOR out for CRC type \"{crcType}\" is 0x{max:X}");
            }

            // No default case is needed because the first switch already threw for any other name.
            switch (crcType)
            {
                case "crc8":
                    CRC_Method = new CRC8((byte)polynomial, (byte)initialValue, reflected, (byte)xorOut);
                    break;
                case "crc16":
                    CRC_Method = new CRC16((ushort)polynomial, (ushort)initialValue, reflected, (ushort)xorOut);
                    break;
                case "crc32":
                    CRC_Method = new CRC32((uint)polynomial, (uint)initialValue, reflected, (uint)xorOut);
                    break;
                case "crc64":
                    CRC_Method = new CRC64(polynomial, initialValue, reflected, xorOut);
                    break;
            }
        }

        [Handler("Compute a CRC for the data in the selection range. If a CRC was computed for, the result will be aggregated.", "--crc")]
        public static void CRC()
        {
            DataBuffer dataBuffer = new(SelectionRange, MemoryMap);
            // Computes over the bytes read from the current selection with the current CRC
            // settings. The stored text is what --crc-paste later parses as hex.
            CRC_Computed = CRC_Method.ComputeCRC(dataBuffer.Data);
        }

        [Handler("Paste the last computed CRC at the cursor address.", "--crc-paste")]
        public static void CRC_Paste()
        {
            // Needs a result from an earlier --crc.
            DataBuffer crcData = DataBuffer.FromHexString(CRC_Computed);
            MemoryMap.Insert(CursorAddress, crcData);
            // Only the cursor advances past the inserted CRC bytes. Unlike --text and --hex, the
            // selection is left as it was.
            CursorAddress += (uint)crcData.Size;
        }

        [Handler("Open data from file.", "--load")]
        public static void Load(
            [Parameter("The name of the file.")]
            string fileName
        )
        {
            DataFile dataFile = new(fileName);
            // Replaces all data. Cursor, selection, copy buffer and CRC result are kept from
            // before.
            MemoryMap = dataFile.MemoryMap;
        }

        [Handler("Merge with data from another file.", "--merge")]
        public static void Merge(
            [Parameter("The name of the file.")]
            string fileName
        )
        {
            DataFile dataFile = new(fileName);
            MemoryMap dataFileMemoryMap = dataFile.MemoryMap;
            // The current map is kept, and each region read from the file is fetched and inserted
            // into it.
            foreach (var memoryRegion in dataFileMemoryMap.Regions)
            {
                MemoryMap.Insert(dataFileMemoryMap.Fetch(memoryRegion));
            }
        }

        [Handler("Save the data to file.", "--save")]
        public static void Save(
            [Parameter("The name of the file.")]
            string fileName
        )
        {
            // The whole memory map is written, regardless of the selection.
            DataFile dataFile = new(MemoryMap);
            dataFile.Save(fileName);
        }

        [Handler("Clear all data.", "--clear")]
        public static void Clear()
        {
            // Only the data is reset. Cursor, selection, CopyData and the CRC result remain.
            MemoryMap = new();
        }

        [Handler("Display program information.", "--info")]
        public static void Info()
        {
            // Addresses are printed as eight hex digits, for example 0x00000104.
            Logger.Note($"Cursor address: 0x{CursorAddress:X8}");
            if (SelectionRange.Empty)
            {
                Logger.Note("Selection range: (Empty)");
            }
            else
            {
                Logger.Note($"Selection range: 0x{SelectionRange.StartAddress:X8}-0x{SelectionRange.EndAddress:X8}");
            }
            // Copy buffer and CRC lines appear only after --copy/--cut or --crc has set them.
            if (CopyData is not null)
            {
                Logger.Note($"CopyData: {CopyData.Size} bytes");
            }
            if (!string.IsNullOrEmpty(CRC_Computed))
            {
                Logger.Note($"CRC_Computed: {CRC_Computed}");
            }
        }
        #endregion
    }
}
