namespace Garroro.Numbers
{
    /// <summary>
    ///     A CRC of up to 64 bits. The register is kept between calls, so each call continues the
    ///     CRC over the data of the calls before it.
    /// </summary>
    public abstract class CRC
    {
        private readonly int width;
        private readonly ulong polynomial;
        private readonly bool reflected;
        private readonly ulong xorOut;
        private readonly ulong mask;
        private ulong register;

        protected CRC(int width, ulong polynomial, ulong initialValue, bool reflected, ulong xorOut)
        {
            this.width = width;
            this.polynomial = polynomial;
            this.reflected = reflected;
            this.xorOut = xorOut;
            mask = ulong.MaxValue >> (64 - width);
            register = initialValue;
        }

        /// <summary>
        ///     Feeds the data into the register and returns the CRC so far as width/4 upper-case hex
        ///     digits, most significant first.
        /// </summary>
        public string ComputeCRC(byte[] data)
        {
            ulong topBit = 1UL << (width - 1);
            foreach (byte value in data)
            {
                register ^= (reflected ? Reflect(value, 8) : value) << (width - 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    register = ((register & topBit) != 0 ? (register << 1) ^ polynomial : register << 1) & mask;
                }
            }

            // The output is reflected and xored on a copy, so the register goes on unchanged.
            ulong result = (reflected ? Reflect(register, width) : register) ^ xorOut;
            return result.ToString("X" + (width / 4));
        }

        private static ulong Reflect(ulong value, int bits)
        {
            ulong reflected = 0;
            for (int bit = 0; bit < bits; bit++)
            {
                reflected |= ((value >> bit) & 1) << (bits - 1 - bit);
            }
            return reflected;
        }
    }

    public class CRC8 : CRC
    {
        public CRC8(byte polynomial, byte initialValue, bool reflected, byte xorOut)
            : base(8, polynomial, initialValue, reflected, xorOut)
        {
        }
    }

    public class CRC16 : CRC
    {
        public CRC16(ushort polynomial, ushort initialValue, bool reflected, ushort xorOut)
            : base(16, polynomial, initialValue, reflected, xorOut)
        {
        }
    }

    public class CRC32 : CRC
    {
        public CRC32(uint polynomial, uint initialValue, bool reflected, uint xorOut)
            : base(32, polynomial, initialValue, reflected, xorOut)
        {
        }
    }

    public class CRC64 : CRC
    {
        public CRC64(ulong polynomial, ulong initialValue, bool reflected, ulong xorOut)
            : base(64, polynomial, initialValue, reflected, xorOut)
        {
        }
    }
}
