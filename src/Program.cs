/*
 * Unpacks a payload embedded as a manifest resource into a versioned folder under the first usable
 * candidate root, then starts the unpacked executable without waiting for it. Main tries the roots
 * in order and extracts only when the executable is absent. ExtractWithLock serializes extraction
 * across launcher processes through a named mutex, and ExtractTo writes into a staging folder that
 * is moved into place only after every entry has decoded. Any exception logs to that root and
 * moves on to the next one, and if none succeeds a message box lists every failure and the exit
 * code is 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace WFHost
{
    /// <summary>
    /// 安装包的自解压启动器。
    /// 设计目的：用户拿到的是一个可以放在桌面的单文件 exe（外形像安装包），
    /// 运行它时把内置的程序文件解压到一个可写的本地目录，然后启动真正的上位机。
    /// 解压目录带版本号，升级时覆盖一个安装包就能完成升级。
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The payload must begin with these eight bytes, and ExtractTo compares them before
        /// reading anything else.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BWSPKG01");
        private const string PayloadResource = "payload.bin";
        /// <summary>
        /// Used as the folder name under each root, so root ...\WFHost gives ...\WFHost\1.0.0, and
        /// a launcher with a different value extracts beside an older folder instead of reusing it.
        /// </summary>
        private const string AppVersion = "1.0.0";
        private const string AppExeName = "WF系列上位机.exe";
        private const string AppTitle = "WF系列倾角传感器上位机";

        [STAThread]
        private static int Main(string[] args)
        {
            // 解压目录需要可写：优先环境变量 WF_HOST_HOME 指定的目录，其次 %LOCALAPPDATA%，
            // 再用程序所在目录，最后用临时目录。程序所在目录常常放在受保护的位置（比如装在
            // Program Files 里），那里默认不可写，所以绝不能只依赖它。
            var roots = new List<string>();

            string overrideRoot = Environment.GetEnvironmentVariable("WF_HOST_HOME");
            if (!string.IsNullOrEmpty(overrideRoot))
            {
                roots.Add(overrideRoot);
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(localAppData))
            {
                roots.Add(Path.Combine(localAppData, "WFHost"));
            }

            try
            {
                string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(exeDir))
                {
                    roots.Add(Path.Combine(exeDir, "WFHost.data"));
                }
            }
            catch (Exception)
            {
                // 取不到程序路径就靠其他备选，不影响启动。
            }

            string temp = Path.GetTempPath();
            if (!string.IsNullOrEmpty(temp))
            {
                roots.Add(Path.Combine(temp, "WFHost"));
            }

            var failures = new List<string>();

            foreach (string root in roots)
            {
                string targetDir = Path.Combine(root, AppVersion);
                string appExe = Path.Combine(targetDir, AppExeName);

                try
                {
                    // The executable's presence is the only sign of a finished install, and
                    // because ExtractTo moves the staging folder in as its last step, an
                    // interrupted run leaves the check false and extraction repeats.
                    if (!File.Exists(appExe))
                    {
                        ExtractWithLock(root, targetDir);
                    }

                    var psi = new ProcessStartInfo(appExe);
                    psi.UseShellExecute = false;
                    psi.WorkingDirectory = targetDir;
                    // If Process.Start throws, it counts as a failure of this root just like an
                    // extraction error, and the next root is tried.
                    Process.Start(psi);
                    Log(root, "已启动：" + appExe);
                    return 0;
                }
                catch (Exception ex)
                {
                    // 记下失败原因，继续尝试下一个候选目录。
                    Log(root, "不可用：" + ex.Message);
                    failures.Add("· " + root + "：" + ex.Message);
                }
            }

            MessageBox.Show(
                "程序启动失败，已尝试以下位置：" + Environment.NewLine + Environment.NewLine +
                string.Join(Environment.NewLine, failures.ToArray()) + Environment.NewLine + Environment.NewLine +
                "请把本程序放到有写入权限的目录（例如桌面）后重试。",
                AppTitle,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }

        private static void ExtractWithLock(string root, string target)
        {
            // Every launcher uses the same mutex name, so two launchers started together extract
            // one at a time.
            using (var mutex = new Mutex(false, "WFHostExtract"))
            {
                try
                {
                    // The WaitOne result is not checked, so after 180 seconds the code goes on
                    // whether or not it got ownership, and the release below then throws and is
                    // caught.
                    mutex.WaitOne(TimeSpan.FromSeconds(180));
                }
                catch (AbandonedMutexException)
                {
                    // 上次解压异常中断，互斥体被丢弃也视为已获得。
                }

                try
                {
                    // Checked again under the lock because another launcher may have finished
                    // extracting while this one waited, which avoids unpacking twice.
                    if (!File.Exists(Path.Combine(target, AppExeName)))
                    {
                        Log(root, "开始解压到 " + target);
                        ExtractTo(target);
                        Log(root, "解压完成");
                    }
                }
                finally
                {
                    try
                    {
                        mutex.ReleaseMutex();
                    }
                    catch (ApplicationException)
                    {
                        // 没持有时的释放异常直接忽略。
                    }
                }
            }
        }

        private static void Log(string root, string message)
        {
            try
            {
                // Creating the root here lets Main write the failure reason into the same root
                // that just failed, whenever that directory is writable.
                Directory.CreateDirectory(root);
                File.AppendAllText(
                    Path.Combine(root, "launcher.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
            }
            catch (Exception)
            {
                // 日志写不进去不应该影响程序运行。
            }
        }

        private static void ExtractTo(string target)
        {
            // Staging sits beside the target, for example ...\1.0.0.tmp, and any leftover from an
            // interrupted run is wiped first.
            string staging = target + ".tmp";
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
            Directory.CreateDirectory(staging);

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("安装包数据缺失。");
                }

                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    // ReadBytes returns fewer bytes at end of stream, so the i >= header.Length
                    // test reports a short resource as a bad format instead of an index error.
                    byte[] header = reader.ReadBytes(Magic.Length);
                    for (int i = 0; i < Magic.Length; i++)
                    {
                        if (i >= header.Length || header[i] != Magic[i])
                        {
                            throw new InvalidDataException("安装包格式不正确。");
                        }
                    }

                    // After the header comes an Int32 entry count, and then each entry has an
                    // Int32 name length, the UTF-8 name bytes, an Int32 raw length, an Int32
                    // packed length and the packed bytes. A count of zero produces an empty target
                    // folder.
                    int count = reader.ReadInt32();
                    // One 80 KB buffer is reused for every entry.
                    var buffer = new byte[81920];

                    for (int i = 0; i < count; i++)
                    {
                        int nameLen = reader.ReadInt32();
                        string name = Encoding.UTF8.GetString(reader.ReadBytes(nameLen));
                        int rawLen = reader.ReadInt32();
                        int packedLen = reader.ReadInt32();
                        byte[] packed = reader.ReadBytes(packedLen);

                        // Names store '/' separators, which are converted to the platform
                        // separator and joined to the staging path unchanged.
                        string dest = Path.Combine(staging, name.Replace('/', Path.DirectorySeparatorChar));
                        string destDir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(destDir))
                        {
                            Directory.CreateDirectory(destDir);
                        }

                        // DeflateStream expects raw deflate data with no zlib or gzip header.
                        using (var memory = new MemoryStream(packed, 0, packedLen))
                        using (var deflate = new DeflateStream(memory, CompressionMode.Decompress))
                        using (var output = new FileStream(dest, FileMode.Create, FileAccess.Write))
                        {
                            int n;
                            long written = 0;
                            while ((n = deflate.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, n);
                                written += n;
                            }
                            // A negative raw length skips the size check, while rawLen 1000 with
                            // 998 bytes written throws, which abandons the whole extraction and
                            // leaves only the staging folder.
                            if (rawLen >= 0 && written != rawLen)
                            {
                                throw new InvalidDataException("解压校验失败：" + name);
                            }
                        }
                    }
                }
            }

            // Directory.Move fails when the destination exists, so a target folder that lacks the
            // executable is deleted first.
            if (Directory.Exists(target))
            {
                Directory.Delete(target, true);
            }
            Directory.Move(staging, target);
        }
    }
}
