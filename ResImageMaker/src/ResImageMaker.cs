/*
 * Builds two disk images from resource folders described in a config file, or with a "-query"
 * option reports their sizes instead. Main makes the config path absolute, loads it, and derives
 * the resource root from the config file's directory plus the "root" attribute of
 * ResImageMaker/Res. It then handles the FirstDisk and SecondDisk items in that order and stops at
 * the first failure. Each item's attributes are read from ResImageMaker/Res/<item>: CRAMFS items
 * run mkcramfs.exe from the program directory, and other types go to FatImageCreator. Log prints
 * colored console lines, and any exception is shown in a message box and written to err.txt.
 */
using System;
using System.Text;
using System.Diagnostics;
using ImageCreator;
using Configuration;
using System.IO;
using System.Windows.Forms;

namespace ResImageMaker
{
    /// <summary>
    /// Holds the single Log created by the constructor; Main passes it to the static helpers.
    /// </summary>
    class ResImageMaker
    {
        private Log _log;
        public Log log
        {
            get { return _log; }
        }

        public ResImageMaker()
        {
            _log = new Log();
        }

        /// <summary>
        /// args[0] is the config file and an optional args[1] of exactly "-query" switches to size
        /// reporting; any exception thrown below ends in the catch block.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                ResImageMaker resImageMaker = new ResImageMaker();
                if (args.Length < 1)
                {
                    resImageMaker.log.write(
                        "should receive one parameter of config file!", LogLevel.Error);
                    paramExplain(resImageMaker.log);
                    return;
                }
                string configFile = args[0];
                // A path containing ':' such as "C:\cfg\res.xml" is taken as absolute; any other
                // path is resolved against the current directory, with leading dot segments
                // stripped.
                if (!configFile.Contains(":"))
                {
                    //构造绝对路径
                    configFile = getFullPathWithoutDot(
                        Environment.CurrentDirectory, args[0]);
                }
                if (!File.Exists(configFile))
                {
                    string msg = string.Format("config file not exist: {0}", configFile);
                    resImageMaker.log.write(msg, LogLevel.Error);
                }

                Config config = new Config();
                if (!config.load(configFile))
                {
                    resImageMaker.log.write(
                        "load config file failed!", LogLevel.Error);
                    return;
                }

                string resRoot = config.getConfigAttributeValue("root",
                    new string[] { "ResImageMaker", "Res" });
                // Example: config "C:\proj\cfg\res.xml" with root "..\out" gives "C:\proj\cfg",
                // and getFullPathWithoutDot then turns it into "C:\proj\out".
                string resDir = Path.GetDirectoryName(configFile);
                resDir = getFullPathWithoutDot(resDir, resRoot);

                //判断是否是计算Res分区的大小
                if (args.Length > 1 && args[1].Equals("-query"))
                {
                    // Query mode computes both sizes, shows them in one message box labeled kb,
                    // and returns without writing any image.
                    long querySize;
                    bool ret = queryImageSize(config, resDir, "FirstDisk",
                        resImageMaker.log, out querySize);
                    if (!ret)
                    {
                        MessageBox.Show("Query image size error!");
                        return;
                    }
                    long querySize2;
                    ret = queryImageSize(config, resDir, "SecondDisk",
                        resImageMaker.log, out querySize2);
                    if (!ret)
                    {
                        MessageBox.Show("Query image size error!");
                        return;
                    }
                    string qResult = string.Format("Query image size result:\n DiskA size: {0} kb \n DiskB size: {1} kb",
                        querySize, querySize2);
                    MessageBox.Show(qResult);
                    return;
                }

                // FirstDisk is built before SecondDisk, so a failure on the first leaves the
                // second unbuilt; makeImage logs its own errors.
                if (!makeImage(config, resDir, "FirstDisk", resImageMaker.log))
                {
                    return;
                }
                if (!makeImage(config, resDir, "SecondDisk", resImageMaker.log))
                {
                    return;
                }
                resImageMaker.log.write("\nRes Image make success!", LogLevel.Normal);
            }
            catch (Exception ex)
            {
                // The same report is shown on screen and written to err.txt, which a relative path
                // places in the current working directory.
                StringBuilder msgBilder = new StringBuilder();
                msgBilder.AppendLine("Exception Information:");
                msgBilder.AppendLine(string.Format("  Type: {0}", ex.ToString()));
                msgBilder.AppendLine(string.Format("  Message: {0}", ex.Message));
                msgBilder.AppendLine(string.Format("  HelpLink: {0}", ex.HelpLink));
                msgBilder.AppendLine(string.Format("  Source: {0}", ex.Source));
                msgBilder.AppendLine(string.Format("  StackTrace: {0}", ex.StackTrace));
                msgBilder.AppendLine(string.Format("  TargetSite: {0}", ex.TargetSite));

                MessageBox.Show(msgBilder.ToString());
                File.WriteAllText("err.txt", msgBilder.ToString());
            }
        }

        /// <summary>
        /// Prints usage text at Normal level.
        /// </summary>
        static void paramExplain(Log log)
        {
            string msg = "cmd mode: ResImageMaker configFile\n";
            msg += "option:\n";
            msg += "\tconfigFile: the config file path.";

            log.write(msg);
        }

        /// <summary>
        /// Receives each line of both mkcramfs output streams on a background thread; null or empty
        /// data, including the null sent at end of stream, is not printed.
        /// </summary>
        private static void HandleCramFsOutput(
            object sendingProcess,
            DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                System.Console.WriteLine(e.Data);
            }
        }

        /// <summary>
        /// Reads src, fsType and alignSize for the item. An empty alignSize stays 0 and an empty
        /// fsType stays FatType.Unknown, and querySize is left at -1 whenever this returns false.
        /// </summary>
        static bool queryImageSize(Config config, string resDir, 
            string itemName, Log log, out long querySize)
        {
            int alignSize = 0;
            querySize = -1;
            FatType fatType = FatType.Unknown;

            string srcPath = config.getConfigAttributeValue("src",
                new string[] { "ResImageMaker", "Res", itemName });
            srcPath = Path.Combine(resDir, srcPath);
            string fsType = config.getConfigAttributeValue("fsType",
                new string[] { "ResImageMaker", "Res", itemName });
            string _alignSize = config.getConfigAttributeValue("alignSize",
                new string[] { "ResImageMaker", "Res", itemName });

            // For example "16" parses to 16, while "16k" fails and aborts the query.
            if (_alignSize != "" && !int.TryParse(_alignSize, out alignSize))
            {
                log.write("alignSize format error!", LogLevel.Error);
                return false;
            }

            if (fsType != "")
            {
                try
                {
                    // Enum.Parse is case-sensitive here, so fsType must match a FatType member
                    // name exactly, though a numeric string is also accepted.
                    fatType = (FatType)Enum.Parse(typeof(FatType), fsType);
                }
                catch (ArgumentException ex)
                {
                    log.write(@"Fs Type Error!", LogLevel.Error);
                    log.write(ex.Message, LogLevel.Error);
                    return false;
                }
            }

            querySize = FatImageCreator.querySize(srcPath, fatType, alignSize);

            return true;
        }

        /// <summary>
        /// Returns true only when the image was written. Empty alignSize or maxSize values become 0
        /// for FatImageCreator, but they are left out of the mkcramfs command entirely.
        /// </summary>
        static bool makeImage(Config config, string resDir, 
            string itemName, Log log)
        {
            int alignSize = 0;
            int maxSize = 0;
            FatType fatType = FatType.Unknown;

            string srcPath = config.getConfigAttributeValue("src",
                new string[] { "ResImageMaker", "Res", itemName });
            srcPath = Path.Combine(resDir, srcPath);
            string destPath = config.getConfigAttributeValue("dest",
                new string[] { "ResImageMaker", "Res", itemName });
            destPath = Path.Combine(resDir, destPath);
            string fsType = config.getConfigAttributeValue("fsType",
                new string[] { "ResImageMaker", "Res", itemName });
            string needDecrypt = config.getConfigAttributeValue("decrypt",
                new string[] { "ResImageMaker", "Res", itemName });
            string _alignSize = config.getConfigAttributeValue("alignSize",
                new string[] { "ResImageMaker", "Res", itemName });

            if (_alignSize != "" && !int.TryParse(_alignSize, out alignSize))
            {
                log.write("alignSize format error!", LogLevel.Error);
                return false;
            }
            string _maxSize = config.getConfigAttributeValue("maxSize",
                new string[] { "ResImageMaker", "Res", itemName });
            if (_maxSize != "" && !int.TryParse(_maxSize, out maxSize))
            {
                log.write("maxSize format error!", LogLevel.Error);
                return false;
            }

            // CRAMFS is matched by exact string before any enum parsing, so it does not have to be
            // a FatType member; the decrypt attribute is not used on this path.
            if (fsType == "CRAMFS")
            {
                log.write(string.Format("Create {0} with CRAMFS.",
                    Path.GetFileName(destPath)), LogLevel.Normal);

                Process cramProc = new Process();
                cramProc.StartInfo.CreateNoWindow = true;
                // Standard input is redirected but never written; standard output and error are
                // both echoed through HandleCramFsOutput.
                cramProc.StartInfo.RedirectStandardInput = true;
                cramProc.StartInfo.RedirectStandardOutput = true;
                cramProc.StartInfo.RedirectStandardError = true;
                cramProc.StartInfo.UseShellExecute = false;
                cramProc.OutputDataReceived +=
                    new DataReceivedEventHandler(HandleCramFsOutput);
                cramProc.ErrorDataReceived +=
                    new DataReceivedEventHandler(HandleCramFsOutput);

                //构造CRAMFS创建命令
                cramProc.StartInfo.FileName = getFullPathWithoutDot(
                    Application.StartupPath, "mkcramfs.exe");

                // Example: src "C:\r\a", dest "C:\r\a.img" and alignSize "4" give "C:\r\a"
                // "C:\r\a.img" -align 4, with both paths quoted. The raw attribute text is
                // appended, after the int checks above have passed.
                cramProc.StartInfo.Arguments = "\"" + srcPath + "\" \"" + destPath + "\"";
                if (_alignSize != "")
                {
                    cramProc.StartInfo.Arguments += " -align " + _alignSize;
                }
                if (_maxSize != "")
                {
                    cramProc.StartInfo.Arguments += " -size " + _maxSize;
                }
                cramProc.Start();
                // Start the asynchronous read of the output and error streams.
                cramProc.BeginOutputReadLine();
                cramProc.BeginErrorReadLine();

                // A non-zero exit code from mkcramfs fails this disk.
                cramProc.WaitForExit();
                // ExitCode has to be read before Close, which releases the process and makes
                // ExitCode unreadable.
                int exitCode = cramProc.ExitCode;
                cramProc.Close();
                cramProc.Dispose();

                return exitCode == 0;
            }
            
            if (fsType != "")
            {
                try
                {
                    fatType = (FatType)Enum.Parse(typeof(FatType), fsType);
                }
                catch (ArgumentException ex)
                {
                    log.write(@"Fs Type Error!", LogLevel.Error);
                    log.write(ex.Message, LogLevel.Error);
                    return false;
                }
            }

            // Decryption is enabled only when the decrypt attribute is exactly "1".
            FatImageCreator fatImageCreator = new FatImageCreator();
            if (needDecrypt.Equals("1"))
                fatImageCreator.Decrypt = true;

            StringBuilder msgBilder = new StringBuilder();
            msgBilder.AppendLine("create image info:");
            msgBilder.AppendLine(string.Format("\tsrcPath: {0}", srcPath));
            msgBilder.AppendLine(string.Format("\tdestImg: {0}", destPath));
            msgBilder.AppendLine(string.Format("\tfatType: {0}  alignSize: {1}kb",
                fatType.ToString(), alignSize));
            log.write(msgBilder.ToString(), LogLevel.Normal);

            // Any result other than E_OK is logged by its enum name and fails this disk.
            Err err = fatImageCreator.create(srcPath, destPath, fatType,
                alignSize, maxSize);
            if (err != Err.E_OK)
            {
                log.write(err.ToString(), LogLevel.Error);
                return false;
            }

            string successMsg = string.Format("image {0} create success!", destPath);
            log.write(successMsg, LogLevel.Normal);

            return true;
        }

        /// <summary>
        /// An empty relativePath returns root unchanged. Otherwise '/' becomes '\'; each leading
        /// ".\" is dropped and each leading "..\" removes the last segment of root. For example,
        /// root "C:\x" with "./a/../b" gives "C:\x\a\..\b", because dots after the first real
        /// segment are left alone. If the result is rooted, Path.Combine returns it and ignores
        /// root.
        /// </summary>
        static string getFullPathWithoutDot(string root, string relativePath)
        {
            if (relativePath == "")
            {
                return root;
            }

            relativePath = relativePath.Replace('/', '\\');
            while (relativePath != "" && relativePath[0] == '.')
            {
                // A bare "." or ".." is read as ".\" or "..\". Example: ".\res" becomes "res";
                // "..\res" with root "C:\a\b" becomes root "C:\a" and path "res".
                if (relativePath == "." || relativePath == "..")
                {
                    relativePath += '\\';
                }
                if (relativePath[1] == '\\')
                {
                    relativePath = relativePath.Substring(2);
                }
                else if (relativePath[1] == '.' && relativePath[2] == '\\')
                {
                    relativePath = relativePath.Substring(3);
                    root = root.Substring(0, root.LastIndexOf('\\'));
                }
                else
                {
                    // A leading name such as ".cfg" ends the loop and is kept as it is.
                    break;
                }
            }

            return Path.Combine(root, relativePath);
        }
    }

    /// <summary>
    /// The numeric value of each level indexes Log.logColors, so the member order must match that
    /// array.
    /// </summary>
    public enum LogLevel
    {
        Normal = 0,
        Warnning,
        Error
    }
    public class Log
    {
        /// <summary>
        /// Colors for Normal, Warnning and Error, in that order.
        /// </summary>
        ConsoleColor[] logColors = new ConsoleColor[] 
        {
             ConsoleColor.DarkGreen,
             ConsoleColor.DarkYellow,
             ConsoleColor.Red
        };

        /// <summary>
        /// Sets the color for this level, writes one line, and then restores the previous
        /// foreground color so that later output is unaffected.
        /// </summary>
        public void write(string msg, LogLevel level)
        {
            ConsoleColor oldColor = Console.ForegroundColor;

            Console.ForegroundColor = logColors[(int)level];

            Console.WriteLine(msg);

            Console.ForegroundColor = oldColor;
        }

        public void write(string msg)
        {
            write(msg, LogLevel.Normal);
        }
    }
    
}
