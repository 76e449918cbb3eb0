/*
 * Each test runs the converter's entry point with an argument array, captures what it prints, and
 * checks the D88 file it writes against a seeded random 320KB input. Every test instance gets its
 * own temporary directory, which Dispose deletes along with its contents. CheckD88 recomputes the
 * header, the track offset table and every sector's header and data for a given geometry. The last
 * test reads a converted file with D88File and writes it back, expecting identical bytes.
 */
using System;
using System.IO;
using System.Text;
using x12d_d88;
using Xunit;

// Main writes to the shared Console, so every test stays in this one class and runs in turn.
public class ConverterTests : IDisposable
{
    private readonly string m_Dir = Directory.CreateTempSubdirectory("x12d_d88").FullName;

    public void Dispose()
    {
        Directory.Delete(m_Dir, true);
    }

    private static string Run(params string[] args)
    {
        TextWriter original = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The whole argument array is passed as Main's single parameter; the finally block
            // restores Console.Out even when Main throws.
            typeof(D88File).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(original);
        }
        return output.ToString();
    }

    private byte[] MakeInput(string path)
    {
        // 327680 bytes is 320KB, the only size the converter accepts; seed 1 gives the same image
        // on every run.
        byte[] image = new byte[327680];
        new Random(1).NextBytes(image);
        File.WriteAllBytes(Path.Combine(m_Dir, path), image);
        return image;
    }

    private static int ReadInt(byte[] d88, int offset)
    {
        return BitConverter.ToInt32(d88, offset);
    }

    private static void CheckD88(byte[] d88, byte[] image, int tracks, int sectors, byte type, string name)
    {
        // A 0x2B0-byte header is followed by 272 bytes per sector (16 header, 256 data): 80 tracks
        // of 16 sectors give 688 + 1280 * 272 = 348848.
        Assert.Equal(0x2B0 + tracks * sectors * (16 + 256), d88.Length);
        Assert.Equal(name, Encoding.ASCII.GetString(d88, 0, name.Length));
        Assert.Equal(0, d88[16]);
        Assert.Equal(type, d88[27]);
        Assert.Equal(d88.Length, ReadInt(d88, 28));
        // All 164 offset slots are checked, so tracks past the requested count must hold 0.
        for (int t = 0; t < 164; t++)
        {
            Assert.Equal(t < tracks ? 0x2B0 + t * sectors * 272 : 0, ReadInt(d88, 0x20 + t * 4));
        }
        for (int t = 0; t < tracks; t++)
        {
            for (int s = 0; s < sectors; s++)
            {
                int n = t * sectors + s;
                int pos = 0x2B0 + n * 272;
                // Track t maps to cylinder t / 2 and side t & 1, with 1-based sector numbers.
                Assert.Equal(new byte[] { (byte)(t / 2), (byte)(t & 1), (byte)(s + 1), 1, (byte)sectors, 0 },
                    d88[pos..(pos + 6)]);
                // Bytes 14 and 15 hold the data size, low byte first.
                Assert.Equal(256, d88[pos + 14] | (d88[pos + 15] << 8));
                // Sectors take consecutive 256-byte blocks, so 2HD's 49 * 26 = 1274 sectors use
                // 326144 bytes and leave the rest of the image uncopied.
                Assert.Equal(image[(n * 256)..(n * 256 + 256)], d88[(pos + 16)..(pos + 272)]);
            }
        }
    }

    [Fact]
    public void Converts2DByDefault()
    {
        byte[] image = MakeInput("in.2D");
        string output = Run(Path.Combine(m_Dir, "in.2D"), Path.Combine(m_Dir, "disk.d88"));
        Assert.Contains("終了しました。", output);
        CheckD88(File.ReadAllBytes(Path.Combine(m_Dir, "disk.d88")), image, 80, 16, 0x00, "disk");
    }

    [Fact]
    public void Converts2HD()
    {
        byte[] image = MakeInput("in.2D");
        Run(Path.Combine(m_Dir, "in.2D"), Path.Combine(m_Dir, "hd.d88"), "-2hd");
        CheckD88(File.ReadAllBytes(Path.Combine(m_Dir, "hd.d88")), image, 49, 26, 0x20, "hd");
    }

    [Fact]
    public void TrackCountAndLongNameAreApplied()
    {
        byte[] image = MakeInput("in.2D");
        Run(Path.Combine(m_Dir, "in.2D"), Path.Combine(m_Dir, "out.d88"), "-tr", "3", "-l", "ABCDEFGHIJKLMNOPQRS");
        // The 19-character name is expected cut to its first 16 characters.
        CheckD88(File.ReadAllBytes(Path.Combine(m_Dir, "out.d88")), image, 3, 16, 0x00, "ABCDEFGHIJKLMNOP");
    }

    [Fact]
    public void FewerThanTwoArgumentsPrintsUsage()
    {
        string output = Run(Path.Combine(m_Dir, "in.2D"));
        Assert.Contains("書式:", output);
        // An empty directory shows that neither the input nor any output file was created.
        Assert.Empty(Directory.GetFileSystemEntries(m_Dir));
    }

    [Fact]
    public void RefusedInputLeavesNoOutput()
    {
        string missing = Path.Combine(m_Dir, "missing.2D");
        string output = Run(missing, Path.Combine(m_Dir, "a.d88"));
        Assert.Contains(missing, output);
        Assert.False(File.Exists(Path.Combine(m_Dir, "a.d88")));

        File.WriteAllBytes(Path.Combine(m_Dir, "short.2D"), new byte[327679]);
        output = Run(Path.Combine(m_Dir, "short.2D"), Path.Combine(m_Dir, "b.d88"));
        Assert.Contains("入力ファイルサイズが320KBではありません。", output);
        Assert.False(File.Exists(Path.Combine(m_Dir, "b.d88")));

        MakeInput("in.2D");
        // 81 tracks is refused, so no file may appear.
        Run(Path.Combine(m_Dir, "in.2D"), Path.Combine(m_Dir, "c.d88"), "-tr", "81");
        Assert.False(File.Exists(Path.Combine(m_Dir, "c.d88")));
    }

    [Fact]
    public void ReadFileThenWriteFileGivesBackTheSameBytes()
    {
        MakeInput("in.2D");
        string path = Path.Combine(m_Dir, "disk.d88");
        Run(Path.Combine(m_Dir, "in.2D"), path);
        byte[] original = File.ReadAllBytes(path);
        // Sector 18 is track 1, sector 2; bytes 6 to 8 of its header are not checked by CheckD88,
        // so changing them shows that ReadFile keeps them and WriteFile writes them back.
        original[0x2B0 + 18 * 272 + 6] = 0x40;
        original[0x2B0 + 18 * 272 + 7] = 0x10;
        original[0x2B0 + 18 * 272 + 8] = 0xA0;
        File.WriteAllBytes(path, original);

        D88File d = new D88File();
        d.ReadFile(path);
        Assert.Equal(0x00, d.DiskType);
        Assert.Equal(16, d.GetTrack(0).SectorNum);
        // Only tracks 0 to 79 exist, so track 80 reads as null.
        Assert.Null(d.GetTrack(80));
        d.WriteFile(Path.Combine(m_Dir, "copy.d88"), d.DiskType, "disk");
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(m_Dir, "copy.d88")));
    }
}
