/*
 * Builds a FAT12, FAT16 or FAT32 disk image file from a folder tree. scan reads the tree into
 * Entry nodes and gives each name an 8.3 alias. plan and layout then pick the type and cluster
 * size and fix every region's size and each entry's first cluster. create then writes the file
 * data and directories through writeDir, which fills an in-memory FAT as it goes, and only after
 * that writes the boot sector, the FSInfo sector and both FAT copies. The layout lives in instance
 * fields, so plan must run before any writing; querySize runs the same planning to report the size
 * without writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ImageCreator
{
    /// <summary>
    /// Unknown makes plan try FAT12, FAT16 and FAT32 in that order.
    /// </summary>
    public enum FatType
    {
        Unknown = 0,
        FAT12,
        FAT16,
        FAT32
    }

    public enum Err
    {
        E_OK = 0,
        E_SRC_NOT_EXIST,
        E_DECRYPT_UNSUPPORTED,
        /// <summary>
        /// Also given when no cluster size from 1 to 64 sectors fits the chosen type.
        /// </summary>
        E_TOO_LARGE_FOR_FAT_TYPE,
        E_EXCEED_MAX_SIZE
    }

    public class FatImageCreator
    {
        // A file or folder of the source tree and its place in the image.
        class Entry
        {
            public string path;
            public string name;
            public bool isDir;
            public long size;
            public DateTime time;
            /// <summary>
            /// 11 characters: the name part padded to 8, then the extension padded to 3, with no
            /// dot, as written into the 8.3 entry.
            /// </summary>
            public string shortName;
            /// <summary>
            /// Long-name entries the name needs, 13 characters each; 0 when the name is already a
            /// valid 8.3 name.
            /// </summary>
            public int lfnCount;
            /// <summary>
            /// First cluster of the entry's run; 0 for empty files and for the FAT12/16 root.
            /// </summary>
            public long cluster;
            public List<Entry> children = new List<Entry>();
        }

        /// <summary>
        /// Byte offsets of the 13 UTF-16 name characters inside a 32-byte long-name entry: 5 at 1,
        /// 6 at 14 and 2 at 28.
        /// </summary>
        static readonly int[] lfnCharOffsets = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };

        private Entry _root;
        private FatType _fatType;
        private int _sectorsPerCluster;
        private int _reservedSectors;
        /// <summary>
        /// 0 on FAT32, where the root lives in clusters instead of a fixed region.
        /// </summary>
        private int _rootEntries;
        /// <summary>
        /// Sectors of one FAT copy; the image holds two.
        /// </summary>
        private long _fatSectors;
        private long _clusters;
        /// <summary>
        /// Clusters handed to entries, the FAT32 root's run included.
        /// </summary>
        private long _usedClusters;
        private long _totalSectors;

        public bool Decrypt { get; set; }

        // The size in kb of the image that create writes for the same arguments, -1 when the
        // folder is missing or the tree does not fit the type.
        public static long querySize(string srcPath, FatType fatType, int alignSize)
        {
            FatImageCreator creator = new FatImageCreator();
            if (!Directory.Exists(srcPath) || !creator.plan(srcPath, fatType, alignSize))
            {
                return -1;
            }
            // Two 512-byte sectors make one kb.
            return creator._totalSectors / 2;
        }

        public Err create(string srcPath, string destPath, FatType fatType,
            int alignSize, int maxSize)
        {
            if (!Directory.Exists(srcPath))
            {
                return Err.E_SRC_NOT_EXIST;
            }
            // The resources are encrypted by the product, and no decoder for them is written here.
            if (Decrypt)
            {
                return Err.E_DECRYPT_UNSUPPORTED;
            }
            if (!plan(srcPath, fatType, alignSize))
            {
                return Err.E_TOO_LARGE_FOR_FAT_TYPE;
            }
            // maxSize is in kb, and 0 or less means no limit; it is compared in sectors, two per
            // kb.
            if (maxSize > 0 && _totalSectors > maxSize * 2L)
            {
                return Err.E_EXCEED_MAX_SIZE;
            }

            // The FAT is built in memory because writeDir chains clusters as it writes, so it can
            // only go to disk after writeDir returns.
            byte[] fat = new byte[_fatSectors * 512];
            // Reserved entries 0 and 1. setFat masks FAT12 to 12 bits and put keeps only the low
            // bytes, so FAT16 gets 0xFFF8 and 0xFFFF, and FAT12 gets 0xFF8 and 0xFFF.
            setFat(fat, 0, 0x0FFFFFF8);
            setFat(fat, 1, 0x0FFFFFFF);
            using (FileStream fs = new FileStream(destPath, FileMode.Create))
            {
                // Gives the file the full planned length that querySize reports, even where
                // trailing clusters are never written.
                fs.SetLength(_totalSectors * 512);
                writeDir(fs, fat, _root, 0);

                bool fat32 = _fatType == FatType.FAT32;
                // Offset of the extended boot fields: 36 on FAT12/16, and 64 on FAT32, whose extra
                // BPB fields come first.
                int ext = fat32 ? 64 : 36;
                byte[] boot = new byte[512];
                boot[0] = 0xEB;
                // The short jump counts from offset 2, so it lands at ext + 26, just past the
                // extended fields; for FAT16, 60 gives 62.
                boot[1] = (byte)(ext + 24);
                boot[2] = 0x90;
                Encoding.ASCII.GetBytes("MSWIN4.1", 0, 8, boot, 3);
                put(boot, 11, 512, 2);
                boot[13] = (byte)_sectorsPerCluster;
                put(boot, 14, _reservedSectors, 2);
                boot[16] = 2;
                put(boot, 17, _rootEntries, 2);
                // The 16-bit total holds at most 65535 sectors, so larger images and every FAT32
                // image use the 32-bit field at 32.
                if (fat32 || _totalSectors > 0xFFFF)
                    put(boot, 32, _totalSectors, 4);
                else
                    put(boot, 19, _totalSectors, 2);
                boot[21] = 0xF8;
                // Sectors per track and heads: readers refuse zero.
                put(boot, 24, 63, 2);
                put(boot, 26, 255, 2);
                if (fat32)
                {
                    // FAT32 keeps the FAT size in this 32-bit field and leaves the one at 22 zero;
                    // then come root cluster 2, FSInfo at sector 1 and the backup boot sector at
                    // 6.
                    put(boot, 36, _fatSectors, 4);
                    put(boot, 44, 2, 4);
                    put(boot, 48, 1, 2);
                    put(boot, 50, 6, 2);
                }
                else
                {
                    put(boot, 22, _fatSectors, 2);
                }
                boot[ext] = 0x80;
                boot[ext + 2] = 0x29;
                // put keeps the low four bytes of the tick count as the volume serial.
                put(boot, ext + 3, DateTime.Now.Ticks, 4);
                // An 11-byte label and an 8-byte type name, 19 bytes in all; the type lands at ext
                // + 18.
                Encoding.ASCII.GetBytes("NO NAME    " + _fatType.ToString().PadRight(8), 0, 19,
                    boot, ext + 7);
                put(boot, 510, 0xAA55, 2);
                writeAt(fs, 0, boot);

                if (fat32)
                {
                    byte[] info = new byte[512];
                    put(info, 0, 0x41615252, 4);
                    put(info, 484, 0x61417272, 4);
                    // Free count is the data clusters not given to any entry. The next-free hint
                    // is the cluster after the last allocated one, since allocate hands clusters
                    // out from 2 upward.
                    put(info, 488, _clusters - _usedClusters, 4);
                    put(info, 492, _usedClusters + 2, 4);
                    put(info, 510, 0xAA55, 2);
                    writeAt(fs, 512, info);
                    // Backup boot sector and FSInfo at sectors 6 and 7.
                    writeAt(fs, 6 * 512, boot);
                    writeAt(fs, 7 * 512, info);
                }
                writeAt(fs, _reservedSectors * 512L, fat);
                // The second FAT copy follows the first directly, matching the two copies
                // announced at boot[16].
                writeAt(fs, (_reservedSectors + _fatSectors) * 512, fat);
            }
            return Err.E_OK;
        }

        private bool plan(string srcPath, FatType fatType, int alignSize)
        {
            // Rescans on every call, so the plan reflects the tree as it is now and resets every
            // entry's cluster.
            _root = scan(srcPath, true);
            FatType[] types = fatType != FatType.Unknown ? new FatType[] { fatType }
                : new FatType[] { FatType.FAT12, FatType.FAT16, FatType.FAT32 };
            foreach (FatType type in types)
            {
                // The smallest cluster that fits.
                for (int sectors = 1; sectors <= 64; sectors *= 2)
                {
                    if (layout(type, sectors, alignSize))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool layout(FatType type, int sectorsPerCluster, int alignSize)
        {
            _fatType = type;
            _sectorsPerCluster = sectorsPerCluster;
            // FAT32 reserves 32 sectors, room for the boot sector, FSInfo and their copies at 6
            // and 7.
            _reservedSectors = type == FatType.FAT32 ? 32 : 1;
            // Root entries: those the root needs, rounded up to a multiple of 16 (one 512-byte
            // sector), and at least 512. For example, 5 entries give 512, and 600 give 608.
            _rootEntries = type == FatType.FAT32 ? 0
                : (int)Math.Max(512, (dirBytes(_root) / 32 + 15) / 16 * 16);
            // FAT12/16 hold the root in its own region; FAT32 in a chain from cluster 2.
            _root.cluster = type == FatType.FAT32 ? 2 : 0;
            // On FAT32 the root takes the first run from cluster 2, so its children start right
            // after it.
            long next = 2 + (type == FatType.FAT32 ? clusterCount(_root) : 0);
            // Minus 2 because cluster numbers start at 2.
            _usedClusters = allocate(_root, next) - 2;

            // Readers tell the type from the cluster count, so it is kept in the type's range.
            long minClusters = Math.Max(_usedClusters,
                type == FatType.FAT12 ? 1 : type == FatType.FAT16 ? 4085 : 65525);
            long maxClusters = type == FatType.FAT12 ? 4084
                : type == FatType.FAT16 ? 65524 : 0x0FFFFFF5;
            long fixedSectors = _reservedSectors + _rootEntries / 16;
            // The image is a whole number of kb, or of alignSize kb.
            long step = alignSize > 0 ? alignSize * 2L : 2;
            // First estimate: fixed sectors, two FATs sized for minClusters and the clusters
            // themselves, rounded up to a whole step. _fatType is already set, which fatSectors
            // needs.
            _totalSectors = (fixedSectors + 2 * fatSectors(minClusters)
                + minClusters * sectorsPerCluster + step - 1) / step * step;
            // The FAT size depends on the cluster count and the count on the FAT size, so the
            // total grows by a step until enough clusters fit. For example, FAT16 with 1-sector
            // clusters and 33 fixed sectors starts at 4150; that gives 17 FAT sectors and 4083
            // clusters, so it grows to 4152 for exactly 4085.
            while (true)
            {
                _fatSectors = fatSectors((_totalSectors - fixedSectors) / sectorsPerCluster);
                _clusters = (_totalSectors - fixedSectors - 2 * _fatSectors) / sectorsPerCluster;
                if (_clusters >= minClusters)
                {
                    // Fails when the entries need more clusters than the type allows, or when the
                    // step overshoots the maximum; plan then tries the next cluster size.
                    return _clusters <= maxClusters;
                }
                _totalSectors += step;
            }
        }

        private long fatSectors(long clusters)
        {
            // FAT12 takes 1.5 bytes per entry, rounded up; the 2 covers reserved entries 0 and 1.
            // For example, 4085 FAT16 clusters need 8174 bytes, which is 16 sectors.
            long bytes = _fatType == FatType.FAT12 ? ((clusters + 2) * 3 + 1) / 2
                : (clusters + 2) * (_fatType == FatType.FAT16 ? 2 : 4);
            return (bytes + 511) / 512;
        }

        private long dirBytes(Entry dir)
        {
            // "." and ".." in every folder but the root, then each child's long-name entries
            // and its 8.3 entry.
            long count = dir == _root ? 0 : 2;
            foreach (Entry e in dir.children)
            {
                count += 1 + e.lfnCount;
            }
            return count * 32;
        }

        private long clusterCount(Entry e)
        {
            long clusterBytes = _sectorsPerCluster * 512;
            // Only the root can have zero directory bytes, and it still takes one cluster; a
            // zero-byte file takes none. For example, with 1024-byte clusters, 1025 bytes need 2.
            long bytes = e.isDir ? Math.Max(1, dirBytes(e)) : e.size;
            return (bytes + clusterBytes - 1) / clusterBytes;
        }

        // Gives each child a run of clusters from next on, and returns the first free one.
        private long allocate(Entry dir, long next)
        {
            // Depth-first, so a folder's subtree takes the clusters right after the folder's own
            // run, and every run is contiguous.
            foreach (Entry e in dir.children)
            {
                long count = clusterCount(e);
                e.cluster = count == 0 ? 0 : next;
                next += count;
                if (e.isDir)
                {
                    next = allocate(e, next);
                }
            }
            return next;
        }

        private void writeDir(FileStream fs, byte[] fat, Entry dir, long parentCluster)
        {
            // Chains the folder's own run; the FAT12/16 root has cluster 0 and gets no chain.
            chain(fat, dir);
            MemoryStream data = new MemoryStream();
            if (dir != _root)
            {
                data.Write(shortEntry(".", 0x10, dir.cluster, 0, dir.time), 0, 32);
                // The caller passes 0 for children of the root, on FAT32 as well, where the root
                // sits at cluster 2.
                data.Write(shortEntry("..", 0x10, parentCluster, 0, dir.time), 0, 32);
            }
            foreach (Entry e in dir.children)
            {
                byte sum = 0;
                foreach (char c in e.shortName)
                {
                    // The rotate-right-and-add checksum over the 11 short-name characters, which
                    // ties the long-name entries to their 8.3 entry.
                    sum = (byte)(((sum & 1) << 7) + (sum >> 1) + c);
                }
                // Long-name parts go highest sequence first, and that first one is flagged 0x40 as
                // the last part. For example, "a long file name.txt" has 20 characters, so there
                // are 2 parts, written as 0x42 then 0x01.
                for (int seq = e.lfnCount; seq > 0; seq--)
                {
                    byte[] lfn = new byte[32];
                    lfn[0] = (byte)(seq == e.lfnCount ? seq | 0x40 : seq);
                    lfn[11] = 0x0F;
                    lfn[13] = sum;
                    for (int k = 0; k < 13; k++)
                    {
                        int i = (seq - 1) * 13 + k;
                        // After the name comes one 0 terminator, then 0xFFFF padding. For the
                        // 20-character name, part 2 holds characters 13 to 19, a 0 at index 20,
                        // and 0xFFFF for 21 to 25.
                        put(lfn, lfnCharOffsets[k],
                            i < e.name.Length ? e.name[i] : i == e.name.Length ? 0 : 0xFFFF, 2);
                    }
                    data.Write(lfn, 0, 32);
                }
                data.Write(shortEntry(e.shortName, (byte)(e.isDir ? 0x10 : 0x20), e.cluster,
                    e.size, e.time), 0, 32);

                if (e.isDir)
                {
                    writeDir(fs, fat, e, dir == _root ? 0 : dir.cluster);
                }
                else if (e.cluster != 0)
                {
                    chain(fat, e);
                    // The run is contiguous, so one copy from its first cluster fills all of it.
                    fs.Seek(clusterOffset(e.cluster), SeekOrigin.Begin);
                    using (FileStream src = File.OpenRead(e.path))
                    {
                        src.CopyTo(fs);
                    }
                }
            }
            // The FAT12/16 root goes into its fixed region right after both FATs; a folder's
            // entries are written after its children's data, into its own run.
            writeAt(fs, dir.cluster == 0 ? (_reservedSectors + 2 * _fatSectors) * 512
                : clusterOffset(dir.cluster), data.ToArray());
        }

        private void chain(byte[] fat, Entry e)
        {
            long count = e.cluster == 0 ? 0 : clusterCount(e);
            for (long i = 0; i < count; i++)
            {
                // Each cluster points to the next, and the last gets the end mark, which setFat
                // cuts to 0xFFF or 0xFFFF below FAT32. For example, cluster 5 with 3 clusters
                // gives 5→6, 6→7 and 7→end.
                setFat(fat, e.cluster + i, i == count - 1 ? 0x0FFFFFFF : e.cluster + i + 1);
            }
        }

        private void setFat(byte[] fat, long n, long value)
        {
            if (_fatType == FatType.FAT12)
            {
                // Two 12-bit entries share three bytes.
                long offset = n * 3 / 2;
                long word = fat[offset] | fat[offset + 1] << 8;
                // Even entries take the low 12 bits of the shared 16-bit word and odd entries the
                // high 12. For example, n = 3 is stored at offset 4 in bits 4 to 15.
                word = n % 2 == 0 ? (word & 0xF000) | (value & 0xFFF) : (word & 0xF) | (value & 0xFFF) << 4;
                put(fat, offset, word, 2);
            }
            else if (_fatType == FatType.FAT16)
            {
                put(fat, n * 2, value, 2);
            }
            else
            {
                put(fat, n * 4, value, 4);
            }
        }

        private long clusterOffset(long cluster)
        {
            // rootEntries / 16 is the root region's sectors, 0 on FAT32, and cluster 2 is the
            // first data cluster.
            return (_reservedSectors + 2 * _fatSectors + _rootEntries / 16
                + (cluster - 2) * _sectorsPerCluster) * 512;
        }

        private static byte[] shortEntry(string name, byte attr, long cluster, long size,
            DateTime time)
        {
            byte[] entry = new byte[32];
            Encoding.ASCII.GetBytes(name.PadRight(11), 0, 11, entry, 0);
            entry[11] = attr;
            // DOS time counts seconds in twos and dates from 1980. For example, 13:45:30 is 13 <<
            // 11 | 45 << 5 | 15.
            int dosTime = time.Hour << 11 | time.Minute << 5 | time.Second / 2;
            int dosDate = (time.Year - 1980) << 9 | time.Month << 5 | time.Day;
            put(entry, 14, dosTime, 2);
            put(entry, 16, dosDate, 2);
            put(entry, 18, dosDate, 2);
            // The high word of the first cluster; below FAT32, clusters fit in 16 bits and this
            // stays 0.
            put(entry, 20, cluster >> 16, 2);
            put(entry, 22, dosTime, 2);
            put(entry, 24, dosDate, 2);
            put(entry, 26, cluster, 2);
            put(entry, 28, size, 4);
            return entry;
        }

        // Little-endian, as every number on the disk.
        private static void put(byte[] buffer, long offset, long value, int length)
        {
            for (int i = 0; i < length; i++)
            {
                // Bits past length bytes are dropped.
                buffer[offset + i] = (byte)(value >> (8 * i));
            }
        }

        private static void writeAt(FileStream fs, long offset, byte[] data)
        {
            fs.Seek(offset, SeekOrigin.Begin);
            fs.Write(data, 0, data.Length);
        }

        private Entry scan(string path, bool isDir)
        {
            Entry entry = new Entry();
            entry.path = path;
            entry.name = Path.GetFileName(path);
            entry.isDir = isDir;
            entry.time = isDir ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path);
            if (!isDir)
            {
                entry.size = new FileInfo(path).Length;
                return entry;
            }
            // Folders are listed before files, and both take clusters in this order.
            foreach (string dir in Directory.GetDirectories(path))
            {
                entry.children.Add(scan(dir, true));
            }
            foreach (string file in Directory.GetFiles(path))
            {
                entry.children.Add(scan(file, false));
            }

            // Names that are already 8.3 keep it; the others get long-name entries and the first
            // free alias with a "~N" tail.
            HashSet<string> used = new HashSet<string>();
            // The first pass reserves names that are already 8.3, so no generated alias can take
            // one of them.
            foreach (Entry e in entry.children)
            {
                e.shortName = shortName(e.name, 0);
                if (e.shortName != null)
                {
                    used.Add(e.shortName);
                }
            }
            foreach (Entry e in entry.children)
            {
                if (e.shortName != null)
                {
                    continue;
                }
                e.lfnCount = (e.name.Length + 12) / 13;
                int tail = 0;
                do
                {
                    // HashSet.Add returns false for a taken alias, so the tail counts up until a
                    // free one is found.
                    e.shortName = shortName(e.name, ++tail);
                } while (!used.Add(e.shortName));
            }
            return entry;
        }

        // The 11-character 8.3 form of name with the given "~N" tail; with tail 0, null unless
        // name is already a valid upper-case 8.3 name.
        private static string shortName(string name, int tail)
        {
            // With tail 0, a lower-case or changed name fails the comparison below. For example,
            // "a long file name.txt" with tail 1 gives "ALONGF~1TXT".
            string upper = name.ToUpperInvariant();
            int dot = upper.LastIndexOf('.');
            string baseName = shortChars(dot > 0 ? upper.Substring(0, dot) : upper);
            string ext = shortChars(dot > 0 ? upper.Substring(dot + 1) : "");
            if (tail > 0)
            {
                string suffix = "~" + tail;
                // The base is cut so that base and tail fit in 8 characters; "~10" leaves 5.
                baseName = baseName.Substring(0, Math.Min(baseName.Length, 8 - suffix.Length))
                    + suffix;
                ext = ext.Substring(0, Math.Min(ext.Length, 3));
            }
            else if (baseName == "" || baseName.Length > 8 || ext.Length > 3
                || name != baseName + (dot > 0 ? "." + ext : ""))
            {
                return null;
            }
            return baseName.PadRight(8) + ext.PadRight(3);
        }

        private static string shortChars(string text)
        {
            StringBuilder chars = new StringBuilder();
            foreach (char c in text)
            {
                if (c != ' ' && c != '.')
                {
                    // Spaces and dots are dropped; any other character that is not ASCII, or not a
                    // letter, digit or one of the listed signs, becomes '_'.
                    chars.Append(c < 128 && (char.IsLetterOrDigit(c)
                        || "$%'-_@~`!(){}^#&".IndexOf(c) >= 0) ? c : '_');
                }
            }
            return chars.ToString();
        }
    }
}
