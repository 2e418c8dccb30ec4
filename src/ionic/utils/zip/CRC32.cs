namespace ionic.utils.zip
{
    /// <summary>
    ///   A class for calculating a CRC32.
    /// </summary>
    public class CRC32
    {
        /// <summary>
        /// 256 lookup entries, one per byte value, built in the constructor.
        /// </summary>
        private uint[] crc32Table;
        private const int BUFFER_SIZE = 8192;
        /// <summary>
        ///   Returns the CRC32 for the specified stream.
        /// </summary>
        /// <param name="input">The stream over which to calculate the CRC32</param>
        /// <returns>the CRC32 calculation</returns>
        public uint GetCrc32(System.IO.Stream input)
        {
            // A null output means bytes are only hashed, not copied.
            return GetCrc32AndCopy(input, null);
        }


        /// <summary>
        /// Reset on each call, so it reflects only the most recent stream. Concurrent calls on one
        /// instance share it.
        /// </summary>
        int _TotalBytesRead = 0;

        /// <summary>
        /// Returns the number of bytes read during CRC calculation. 
        /// </summary>
        public int TotalBytesRead
        {
            get
            {
                return _TotalBytesRead;
            }
        }

        /// <summary>
        ///   Returns the CRC32 for the specified stream, and writes the input into the
        ///   output stream.
        /// </summary>
        /// <remarks>
        /// <para>Gets the CRC32 for the given stream.</para>
        /// </remarks>
        /// <param name="input">The stream over which to calculate the CRC32</param>
        /// <param name="output">The stream into which to write the input</param>
        /// <returns>the CRC32 calculation</returns>
        public uint GetCrc32AndCopy(System.IO.Stream input, System.IO.Stream output)
        {
            uint crc32Result;
            // Register starts at all ones, and the result is complemented at the end. An empty
            // stream therefore returns 0.
            crc32Result = 0xFFFFFFFF;
            byte[] buffer = new byte[BUFFER_SIZE];
            int readSize = BUFFER_SIZE;

            _TotalBytesRead = 0;
            int count = input.Read(buffer, 0, readSize);
            // The final Write after end of stream passes a count of 0.
            if (output != null) output.Write(buffer, 0, count);
            _TotalBytesRead += count;
            while (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    // Shifts the register right one byte and XORs in the table entry indexed by
                    // the incoming byte combined with the register's low byte.
                    crc32Result = ((crc32Result) >> 8) ^ crc32Table[(buffer[i]) ^ ((crc32Result) & 0x000000FF)];
                }
                count = input.Read(buffer, 0, readSize);
                if (output != null) output.Write(buffer, 0, count);
                _TotalBytesRead += count;
            }

            return ~crc32Result;
        }


        /// <summary>
        ///   Construct an instance of the CRC32 class, pre-initialising the table 
        ///   for speed.
        /// </summary>
        public CRC32()
        {
            // This is the official polynomial used by CRC32 in PKZip.
            // Often the polynomial is shown reversed as 0x04C11DB7.
            uint dwPolynomial = 0xEDB88320;
            
            // Built per instance, so reusing one CRC32 avoids rebuilding the table.
            crc32Table = new uint[256];

            uint dwCrc;
            for (uint i = 0; i < 256; i++)
            {
                dwCrc = i;
                // Eight shifts process one byte's bits, least significant first.
                for (uint j = 8; j > 0; j--)
                {
                    if ((dwCrc & 1) == 1)
                    {
                        dwCrc = (dwCrc >> 1) ^ dwPolynomial;
                    }
                    else
                    {
                        dwCrc >>= 1;
                    }
                }
                crc32Table[i] = dwCrc;
            }
        }
    }
}
