/*
 * Parses a firmware image held as a byte array and splits it into 256-byte packets for transfer.
 * ReadFile is the entry point: it follows a pointer stored at offset 28 to an info block, reads
 * the application name and version strings through two more pointers, then sets the length, end
 * address, packet count and byte-sum checksum and copies the data into packets. Pointers and
 * strings pass through revbyte, a byte-value substitution, before they are used. GetPacket returns
 * those packets afterwards, so ReadFile must run first.
 */
using System;
using System.Text;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.WinUsb;
using LibUsbDotNet.LibUsb;


namespace DFU_Program
{
    class Updata
    {
        uint _StartAddr = 0;
        uint _EndAddr = 0;
        uint _DataLen = 0;
        uint _Checksum = 0;
        byte _FlashSel = 0;
        string _FileName = "";
        string _BeiZhu = "";
        string _Ver = "";
        string _AppName = "";
        bool _Update_Produce_mode = false;
        uint _PacketNum = 0;
        /// <summary>
        /// ReadFile fills this array. Every packet but the last holds 256 bytes, and the last holds
        /// the remainder, or 256 when the length is an exact multiple.
        /// </summary>
        byte[][] _PacketData = null;

        public uint StartAddr
        {
            get
            {
                return _StartAddr;
            }
            set
            {
                _StartAddr = value;
            }
        }
        public uint EndAddr { get { return _EndAddr; } }
        public uint DataLen { get { return _DataLen; } }
        public uint Checksum { get { return _Checksum; } }
        public uint PacketNum { get { return _PacketNum; } }
        public byte FlashSel { get { return _FlashSel; } set { _FlashSel = value; } }
        public string FileName { get { return _FileName; } set { _FileName = value; } }
        public string BeiZhu { get { return _BeiZhu; } set { _BeiZhu = value; } }
        public string Ver { get { return _Ver; } set { _Ver = value; } }
        public string AppName { get { return _AppName; } set { _AppName = value; } }
        public bool Update_Produce_mode { get { return _Update_Produce_mode; } set { _Update_Produce_mode = value; } }
        /// <summary>
        /// Swaps the values of three fixed byte pairs in place and leaves all other bytes alone. No
        /// value belongs to more than one pair, so running it twice restores the input. The return
        /// value is always 0.
        /// </summary>
        public static int revbyte(byte[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                byte mid = data[i];
                if (mid == 0x0D) { mid = 0x0E; }
                else if (mid == 0x0E) { mid = 0x0D; }
                if (mid == 0x12) { mid = 0x85; }
                else if (mid == 0x85) { mid = 0x12; }
                if (mid == 0x79) { mid = 0x45; }
                else if (mid == 0x45) { mid = 0x79; }
                data[i] = mid;
            }
            return 0;
        }
        /// <summary>
        /// Copies four bytes starting at index and passes them through revbyte. Data that is too
        /// short gives an empty array, which GetAddrForbyte turns into 0.
        /// </summary>
        public static byte[] GetForFiledata(byte[] filedata, int index)
        {
            if (filedata.Length < index + 4) return new byte[0];
            byte[] temp = new byte[4] { filedata[index], filedata[index + 1], filedata[index + 2], filedata[index + 3] };
            revbyte(temp);
            return temp;
        }
        /// <summary>
        /// Reads up to the first zero byte, which is left out of the result, or to the end of the data.
        /// </summary>
        public static string GetStringForFiledata(byte[] filedata, int index)
        {
            if (filedata.Length < index) return "";
            int size = 0;
            int i = index;
            // The post-increment also steps past the zero byte, but size counts only the bytes
            // before it. An index equal to the length yields an empty string.
            while (i < filedata.Length && filedata[i++] != 0)
            {
                size++;
            }
            byte[] temp = new byte[size];
            for (i = 0; i < size; i++)
            {
                temp[i] = filedata[index + i];
            }
            revbyte(temp);
            return Encoding.ASCII.GetString(temp);
        }
        /// <summary>
        /// Decodes four bytes little-endian and subtracts a fixed base, turning a stored address
        /// into a file offset. For example, bytes 00 81 00 08 read as 0x08008100 and give 0x100.
        /// Addresses below the base give a negative result, which ReadFile's range checks reject.
        /// </summary>
        public static int GetAddrForbyte(byte[] data)
        {
            if (data.Length < 4) return 0;
            int orgaddr = data[0];
            orgaddr += data[1] << 8;
            orgaddr += data[2] << 16;
            orgaddr += data[3] << 24;
            orgaddr = orgaddr - 0x08000000 - 0x8000;
            return orgaddr;
        }
        public int ReadFile(uint Staraddr, byte[] filedata)
        {
            _StartAddr = Staraddr;
            byte[] bytemp = GetForFiledata(filedata, 28);
            int infoaddr = GetAddrForbyte(bytemp);
            // If any pointer is out of range, AppName and Ver keep their previous values, and the
            // length, packet and checksum steps still run.
            if (infoaddr > 0 && infoaddr < filedata.Length)
            {
                bytemp = GetForFiledata(filedata, infoaddr + 4);
                int AppNameaddr = GetAddrForbyte(bytemp);
                bytemp = GetForFiledata(filedata, infoaddr + 8);
                int VerAddr = GetAddrForbyte(bytemp);
                if (AppNameaddr > 0 && AppNameaddr < filedata.Length && VerAddr > 0 && VerAddr < filedata.Length)
                {
                    _AppName = GetStringForFiledata(filedata, AppNameaddr);
                    _Ver = GetStringForFiledata(filedata, VerAddr);
                }
            }
            _DataLen = (uint)filedata.Length;
            // EndAddr is one past the last byte of the image.
            _EndAddr = _StartAddr + _DataLen;
            // Rounds the packet count up: 600 bytes gives 3 packets, and the last one holds 88
            // bytes.
            if (_DataLen % 256 != 0)
            {
                _PacketNum = (_DataLen / 256) + 1;
            }
            else
            {
                _PacketNum = _DataLen / 256;
            }
            // The checksum is the sum of all bytes, and it wraps modulo 2^32 in the uint.
            _Checksum = 0;
            for (int i = 0; i < _DataLen; i++)
            {
                _Checksum += filedata[i];
            }
            _PacketData = new byte[_PacketNum][];
            // Empty data has no packets, and no last packet to size below.
            if (_PacketNum == 0) return 0;
            for (int i = 0; i < _PacketNum - 1; i++)
            {
                _PacketData[i] = new byte[256];
                for (int j = 0; j < 256; j++)
                {
                    _PacketData[i][j] = filedata[(256 * i) + j];
                }
            }
            if (_DataLen % 256 == 0)
            {
                _PacketData[_PacketNum - 1] = new byte[256];
                for (int i = 0; i < 256; i++)
                {
                    _PacketData[_PacketNum - 1][i] = filedata[(256 * (_PacketNum - 1)) + i];
                }
            }
            else
            {
                _PacketData[_PacketNum - 1] = new byte[_DataLen % 256];
                for (int i = 0; i < _DataLen % 256; i++)
                {
                    _PacketData[_PacketNum - 1][i] = filedata[(256 * (_PacketNum - 1)) + i];
                }
            }
            return 0;
        }
        /// <summary>
        /// Index must be below PacketNum. Before ReadFile runs, the array is null.
        /// </summary>
        public byte[] GetPacket(uint Index)
        {
            return _PacketData[Index];
        }
    }
}
