/*
 * Runs the built tools under mono in fresh temp folders and checks what they write with fsck.fat,
 * mtype and fsck.cramfs. Config and FatImageCreator are also called directly, and their return
 * values, sizes and boot-sector bytes are checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using Configuration;
using ImageCreator;
using Xunit;

public class ResImageMakerTests
{
    /// <summary>
    /// Folder of the test assembly; runTool runs XmlModifier.exe and ResImageMaker.exe from here by
    /// full path.
    /// </summary>
    static readonly string binDir = AppDomain.CurrentDomain.BaseDirectory;

    // Runs file in dir as the README does, with MONO_IOMAP=all; returns the exit code.
    static int run(string dir, string file, string args, out string output)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args);
        info.WorkingDirectory = dir;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        using (Process process = Process.Start(info))
        {
            // The output is all of standard output followed by all of standard error, so
            // Assert.Contains matches a message written to either.
            output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    static int runTool(string dir, string exe, string args, out string output)
    {
        // The quotes keep spaces in the binary folder from splitting the argument; relative names
        // in args resolve against dir, the working directory.
        return run(dir, "mono", "\"" + Path.Combine(binDir, exe) + "\" " + args, out output);
    }

    // A temp folder holding data/ with an 8.3 name, a long name and a subfolder.
    static string newTree()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(dir, "data", "docs"));
        File.WriteAllText(Path.Combine(dir, "data", "README.TXT"), "readme");
        // README.TXT is already an upper-case 8.3 name and gets no long-name entries, while "docs"
        // and the spaced name need them, so both paths of scan are used.
        File.WriteAllText(Path.Combine(dir, "data", "docs", "a long file name.txt"), "long name text");
        return dir;
    }

    [Fact]
    public void XmlModifierSetsRootAndKeepsTheOtherAttributes()
    {
        string dir = newTree();
        File.WriteAllText(Path.Combine(dir, "config.xml"),
            "<ResImageMaker><Res root=\"old\" other=\"kept\"><FirstDisk src=\"data\"/></Res></ResImageMaker>");
        string output;
        // The exit code goes unchecked; the rewritten file is checked instead.
        runTool(dir, "XmlModifier.exe", "config.xml newroot", out output);

        XmlDocument doc = new XmlDocument();
        doc.Load(Path.Combine(dir, "config.xml"));
        XmlElement res = (XmlElement)doc.SelectSingleNode("/ResImageMaker/Res");
        Assert.Equal("newroot", res.GetAttribute("root"));
        Assert.Equal("kept", res.GetAttribute("other"));
        Assert.Equal("data", ((XmlElement)res.FirstChild).GetAttribute("src"));

        // A file that fails to load is left as it is.
        string malformed = "<ResImageMaker><Res root=\"old\"/></ResImageMaker><Res/>";
        File.WriteAllText(Path.Combine(dir, "config.xml"), malformed);
        runTool(dir, "XmlModifier.exe", "config.xml newroot", out output);
        Assert.Equal(malformed, File.ReadAllText(Path.Combine(dir, "config.xml")));
    }

    [Fact]
    public void ResImageMakerWithNoArgumentPrintsUsageAndWritesNothing()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string output;
        // With no config argument the tool prints its usage, and the folder staying empty shows it
        // created nothing.
        runTool(dir, "ResImageMaker.exe", "", out output);
        Assert.Contains("cmd mode: ResImageMaker configFile", output);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void ResImageMakerWritesFatAndCramfsDisks()
    {
        string dir = newTree();
        string config = "<ResImageMaker><Res root=\".\">"
            + "<FirstDisk src=\"data\" dest=\"first.img\" fsType=\"FAT16\"/>"
            + "<SecondDisk src=\"data\" dest=\"second.img\" fsType=\"CRAMFS\" alignSize=\"64\" maxSize=\"{0}\"/>"
            + "</Res></ResImageMaker>";
        // The first run leaves maxSize empty; the second sets it to 1.
        File.WriteAllText(Path.Combine(dir, "config.xml"), string.Format(config, ""));
        string output;
        runTool(dir, "ResImageMaker.exe", "config.xml", out output);
        Assert.Contains("Res Image make success!", output);

        Assert.Equal(0, run(dir, "fsck.fat", "-n first.img", out output));
        // The exact match shows that mtype found the file by its long name and read all of its
        // bytes.
        run(dir, "mtype", "-i first.img \"::/docs/a long file name.txt\"", out output);
        Assert.Equal("long name text", output);

        Assert.Equal(0, run(dir, "fsck.cramfs", "second.img", out output));
        // alignSize 64 asks for a length that is a whole number of 64 kb.
        Assert.Equal(0, new FileInfo(Path.Combine(dir, "second.img")).Length % (64 * 1024));

        // mkcramfs refuses an image over maxSize, and the run fails.
        File.WriteAllText(Path.Combine(dir, "config.xml"), string.Format(config, "1"));
        runTool(dir, "ResImageMaker.exe", "config.xml", out output);
        Assert.DoesNotContain("Res Image make success!", output);
    }

    [Fact]
    public void ConfigLoadsWellFormedFilesAndReadsAbsentValuesAsEmpty()
    {
        string dir = newTree();
        string file = Path.Combine(dir, "config.xml");
        Config config = new Config();
        // The file does not exist yet; the next load reads XML cut off before its closing tags.
        Assert.False(config.load(file));
        File.WriteAllText(file, "<ResImageMaker><Res root=\"r\">");
        Assert.False(config.load(file));

        File.WriteAllText(file, "<ResImageMaker><Res root=\"r\"><FirstDisk/></Res></ResImageMaker>");
        Assert.True(config.load(file));
        Assert.Equal("r", config.getConfigAttributeValue("root", new string[] { "ResImageMaker", "Res" }));
        // An element without the attribute and an element that is absent both read as the empty
        // string.
        Assert.Equal("", config.getConfigAttributeValue("src", new string[] { "ResImageMaker", "Res", "FirstDisk" }));
        Assert.Equal("", config.getConfigAttributeValue("src", new string[] { "ResImageMaker", "Res", "SecondDisk" }));
    }

    /// <summary>
    /// With this small tree, Unknown settles on FAT12, the first type plan tries; alignSize 100
    /// makes the FAT16 image a multiple of 100 kb.
    /// </summary>
    [Theory]
    [InlineData(FatType.Unknown, 0, "FAT12")]
    [InlineData(FatType.FAT16, 100, "FAT16")]
    [InlineData(FatType.FAT32, 0, "FAT32")]
    public void FatImageHasTheTypeAlignmentAndQueriedSize(FatType fatType, int alignSize, string written)
    {
        string dir = newTree();
        string src = Path.Combine(dir, "data");
        string dest = Path.Combine(dir, "disk.img");
        Assert.Equal(Err.E_OK, new FatImageCreator().create(src, dest, fatType, alignSize, 0));

        string output;
        Assert.Equal(0, run(dir, "fsck.fat", "-n disk.img", out output));
        byte[] image = File.ReadAllBytes(dest);
        // The type name sits 18 bytes after ext in create's boot sector: 36 + 18 = 54 on FAT12/16,
        // and 64 + 18 = 82 on FAT32.
        Assert.Equal(written, Encoding.ASCII.GetString(image, written == "FAT32" ? 82 : 54, 5));
        // querySize reports kb, so times 1024 it must equal the byte length create wrote.
        Assert.Equal(FatImageCreator.querySize(src, fatType, alignSize) * 1024, image.Length);
        // alignSize 0 means a whole number of kb in layout, so Math.Max makes the check use 1 kb.
        Assert.Equal(0, image.Length % (Math.Max(alignSize, 1) * 1024));
    }

    [Fact]
    public void FatImageCreatorRefusesWithoutWritingAFile()
    {
        string dir = newTree();
        string src = Path.Combine(dir, "data");
        string dest = Path.Combine(dir, "disk.img");
        FatImageCreator creator = new FatImageCreator();
        Assert.Equal(Err.E_SRC_NOT_EXIST, creator.create(dir + "/none", dest, FatType.FAT12, 0, 0));
        // FAT16 needs at least 4085 clusters; with 1-sector clusters layout reaches 4152 sectors,
        // which is 2076 kb, over the 1024 kb limit.
        Assert.Equal(Err.E_EXCEED_MAX_SIZE, creator.create(src, dest, FatType.FAT16, 0, 1024));

        // Past 4084 clusters of 32 kb: too large for FAT12, sparse so that nothing is stored.
        using (FileStream big = File.Create(Path.Combine(src, "big.bin")))
        {
            // Even at 64 sectors per cluster the file alone needs 4085 clusters, one over FAT12's
            // limit, and smaller clusters need more.
            big.SetLength(4085L * 32 * 1024);
        }
        Assert.Equal(Err.E_TOO_LARGE_FOR_FAT_TYPE, creator.create(src, dest, FatType.FAT12, 0, 0));
        Assert.Equal(-1, FatImageCreator.querySize(src, FatType.FAT12, 0));

        creator.Decrypt = true;
        // Decrypt is checked only after the source exists and before any planning.
        Assert.Equal(Err.E_DECRYPT_UNSUPPORTED, creator.create(src, dest, FatType.FAT16, 0, 0));
        // Each refusal above returns before create opens the destination.
        Assert.False(File.Exists(dest));
    }
}
