/*
 * Reads the firmware image named on the command line and has Updata decode it at a start address.
 * It then prints the decoded name, version, address range, length, checksum and the size of each
 * packet. The tests run this Main through the assembly entry point and match these lines.
 */
using System;
using System.IO;

namespace DFU_Program
{
    class Program
    {
        /// <summary>
        /// The flash address the firmware is linked at; Updata.GetAddrForbyte assumes it too.
        /// </summary>
        private const uint DEFAULT_START_ADDR = 0x8000;

        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: DFUProgram FILE [START_ADDRESS in hex, default 0x8000]");
                Environment.ExitCode = 1;
                return;
            }

            uint StartAddr = DEFAULT_START_ADDR;
            // With base 16, Convert also accepts a leading "0x", so "0x8000" and "8000" give the
            // same address; other text throws FormatException.
            if (args.Length > 1)
                StartAddr = Convert.ToUInt32(args[1], 16);

            Updata Data = new Updata();
            Data.FileName = args[0];
            Data.ReadFile(StartAddr, File.ReadAllBytes(Data.FileName));

            Console.WriteLine("File:        {0}", Data.FileName);
            Console.WriteLine("Application: {0}", Data.AppName);
            Console.WriteLine("Version:     {0}", Data.Ver);
            Console.WriteLine("Start:       0x{0:X8}", Data.StartAddr);
            Console.WriteLine("End:         0x{0:X8}", Data.EndAddr);
            Console.WriteLine("Length:      {0}", Data.DataLen);
            Console.WriteLine("Checksum:    0x{0:X8}", Data.Checksum);
            Console.WriteLine("Packets:     {0}", Data.PacketNum);
            // With the tests' 600-byte image this prints 256, 256 and 88 bytes.
            for (uint i = 0; i < Data.PacketNum; i++)
                Console.WriteLine("Packet {0}: {1} bytes", i, Data.GetPacket(i).Length);
        }
    }
}
