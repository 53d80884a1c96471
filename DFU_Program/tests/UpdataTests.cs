/*
 * Tests Updata on built images: the pointer at offset 28 leads to an info block whose next two
 * pointers lead to the name and version strings. The expected end address, packet split and
 * checksum wrap are traced from the image sizes.
 */
using System;
using System.IO;
using System.Text;
using DFU_Program;
using Xunit;

public class UpdataTests
{
    // Writes a little-endian flash address (file offset + 0x08008000), encoded as the format wants.
    private static void PutAddr(byte[] Image, int Offset, int FileOffset)
    {
        // The images treat flash address 0x08008000 as file offset zero, so offset 0x120 is
        // written as 0x08008120.
        byte[] Addr = BitConverter.GetBytes(0x08008000 + FileOffset);
        Updata.revbyte(Addr);
        Array.Copy(Addr, 0, Image, Offset, 4);
    }

    private static void PutString(byte[] Image, int Offset, string Text)
    {
        byte[] Bytes = Encoding.ASCII.GetBytes(Text);
        Updata.revbyte(Bytes);
        Array.Copy(Bytes, 0, Image, Offset, Bytes.Length);
    }

    // 600 bytes: the info block at 0x100 points to the name at 0x120 and the version at 0x130.
    private static byte[] MakeImage()
    {
        byte[] Image = new byte[600];
        PutAddr(Image, 28, 0x100);
        PutAddr(Image, 0x104, 0x120);
        PutAddr(Image, 0x108, 0x130);
        PutString(Image, 0x120, "EyeBoard");
        PutString(Image, 0x130, "V1.2y");
        return Image;
    }

    [Fact]
    public void StartPrintsTheDecodedImage()
    {
        byte[] Image = MakeImage();
        uint Sum = 0;
        // The expected checksum is the plain byte sum held in a uint, the same wrap that
        // ChecksumWrapsAt32Bits checks.
        foreach (byte b in Image)
            Sum += b;
        string FileName = Path.GetTempFileName();
        File.WriteAllBytes(FileName, Image);
        StringWriter Output = new StringWriter();
        TextWriter Saved = Console.Out;
        Console.SetOut(Output);
        try
        {
            // Main takes a string[], so the argument array goes in as the single element of
            // Invoke's parameter array.
            typeof(Updata).Assembly.EntryPoint.Invoke(null, new object[] { new string[] { FileName } });
        }
        finally
        {
            // Done in finally so that a throwing Main leaves no redirected console and no temp
            // file behind for later tests.
            Console.SetOut(Saved);
            File.Delete(FileName);
        }

        string Text = Output.ToString();
        Assert.Contains("File:        " + FileName, Text);
        Assert.Contains("Application: EyeBoard", Text);
        Assert.Contains("Version:     V1.2y", Text);
        Assert.Contains("Start:       0x00008000", Text);
        // End is start plus length: 0x8000 + 600 = 0x8258.
        Assert.Contains("End:         0x00008258", Text);
        Assert.Contains("Length:      600", Text);
        Assert.Contains(string.Format("Checksum:    0x{0:X8}", Sum), Text);
        // 600 bytes in 256-byte packets make 256 + 256 + 88, so three packets.
        Assert.Contains("Packets:     3", Text);
        Assert.Contains("Packet 1: 256 bytes", Text);
        Assert.Contains("Packet 2: 88 bytes", Text);
    }

    [Fact]
    public void PacketsCoverTheImageInOrder()
    {
        byte[] Image = new byte[512 + 3];
        new Random(1).NextBytes(Image);
        Updata Data = new Updata();

        // A short last packet holds the remainder.
        Data.ReadFile(0x8000, Image);
        Assert.Equal(3u, Data.PacketNum);
        // 515 bytes give packets of 256, 256 and 3, and the last one holds bytes 512 to 514.
        Assert.Equal(Image[512..], Data.GetPacket(2));

        // A whole number of packets leaves the last one full.
        Data.ReadFile(0x8000, Image[..512]);
        Assert.Equal(2u, Data.PacketNum);
        Assert.Equal(Image[256..512], Data.GetPacket(1));
        // 0x8000 + 512 = 0x8200.
        Assert.Equal(0x8200u, Data.EndAddr);
    }

    [Fact]
    public void ChecksumWrapsAt32Bits()
    {
        byte[] Image = new byte[16843010];
        Array.Fill(Image, (byte)0xFF);
        Updata Data = new Updata();
        Data.ReadFile(0x8000, Image);
        // 16843010 * 255 = 2^32 + 254.
        Assert.Equal(254u, Data.Checksum);
    }

    [Fact]
    public void InfoOutsideTheFileKeepsNameAndVersion()
    {
        Updata Data = new Updata();
        Data.AppName = "old";
        Data.Ver = "1";

        byte[] Image = MakeImage();
        // 600 equals the image length, so the info pointer lands just past the end.
        PutAddr(Image, 28, 600);
        Data.ReadFile(0x8000, Image);
        Assert.Equal("old", Data.AppName);

        Image = MakeImage();
        // Only the version pointer is out of range here, yet the name also keeps "old", so neither
        // field is taken unless both fit.
        PutAddr(Image, 0x108, 700);
        Data.ReadFile(0x8000, Image);
        Assert.Equal("old", Data.AppName);
        Assert.Equal("1", Data.Ver);
    }
}
