/*
 * Tests the built launcher end to end. Each test copies WFHost.exe into its own temp folder,
 * points the override, home and temp roots there through environment variables, and runs it under
 * mono. It then checks the unpacked files, each root's launcher.log and the exit code. Failure
 * cases block a root by putting an empty file where its folder must go, or corrupt the payload
 * inside the copied executable, then close the resulting error dialog with xdotool. The tests need
 * mono, xdotool, a display and both Release builds.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

// Runs the built launcher as its users do, under mono, with every root inside the test's own folder.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// Climbs four folders up from the test binaries' folder, to the root that holds both src and
    /// stubs.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string StandInDir = Path.Combine(Repo, "stubs/bin/Release/net48");

    /// <summary>
    /// Each test instance gets a fresh folder, so no two tests share roots; Dispose deletes it
    /// recursively.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("wfhost-test").FullName;
    private string Exe => Path.Combine(dir, "exe", "WFHost.exe");
    private string OverrideRoot => Path.Combine(dir, "root");
    /// <summary>
    /// This is where mono puts LocalApplicationData when XDG_DATA_HOME is unset and HOME is
    /// dir/home, which Run arranges.
    /// </summary>
    private string HomeRoot => Path.Combine(dir, "home", ".local", "share", "WFHost");
    private string ExeRoot => Path.Combine(dir, "exe", "WFHost.data");
    private string TempRoot => Path.Combine(dir, "tmp", "WFHost");
    private string Output { get; set; } = "";

    public LauncherTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        File.Copy(Path.Combine(Repo, "src/bin/Release/net48/WFHost.exe"), Exe);
    }

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void FirstRunUnpacksOverLeftoversAndStartsTheApp()
    {
        string target = Path.Combine(OverrideRoot, "1.0.0");
        // Puts a stray file in both the staging folder and the final folder before the first run.
        foreach (string leftover in new[] { target + ".tmp", target })
        {
            Directory.CreateDirectory(leftover);
            File.WriteAllText(Path.Combine(leftover, "stray"), "");
        }

        Assert.Equal(0, Run());

        string[] expected = Directory.GetFiles(StandInDir, "*", SearchOption.AllDirectories);
        // Equal file counts prove the stray file did not survive into the version folder.
        Assert.Equal(expected.Length, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
        foreach (string file in expected)
        {
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(target, Path.GetRelativePath(StandInDir, file))));
        }
        Assert.False(Directory.Exists(target + ".tmp"));
        string log = File.ReadAllText(Path.Combine(OverrideRoot, "launcher.log"));
        // (?s) lets .* cross lines, so this checks only that the three messages appear in this
        // order, with the first naming the target.
        Assert.Matches("(?s)开始解压到 " + Regex.Escape(target) + ".*解压完成.*已启动：", log);
        // The app prints its working directory, so this shows it was started inside the version
        // folder.
        Assert.Contains(target, Output);
    }

    [Fact]
    public void LaterRunOnlyStartsTheApp()
    {
        Assert.Equal(0, Run());
        Assert.Equal(0, Run());

        string log = File.ReadAllText(Path.Combine(OverrideRoot, "launcher.log"));
        // The second run finds the version folder and must not unpack again, yet it still starts
        // the app.
        Assert.Single(Regex.Matches(log, "开始解压到"));
        Assert.Equal(2, Regex.Matches(log, "已启动：").Count);
        Assert.Contains(Path.Combine(OverrideRoot, "1.0.0"), Output);
    }

    [Fact]
    public void FailingOverrideRootFallsBackToLocalApplicationData()
    {
        // An empty file at the override path makes creating that root fail, so the launcher must
        // move on to the next root.
        File.WriteAllText(OverrideRoot, "");

        Assert.Equal(0, Run());

        Assert.True(File.Exists(Path.Combine(HomeRoot, "1.0.0", "WF系列上位机.exe")));
        Assert.Contains(Path.Combine(HomeRoot, "1.0.0"), Output);
    }

    [Fact]
    public void EveryRootFailingShowsTheDialogAndExitsWith1()
    {
        File.WriteAllText(OverrideRoot, "");
        // The home and tmp roots sit below these paths, so a file here blocks them at their
        // parent.
        File.WriteAllText(Path.Combine(dir, "home"), "");
        File.WriteAllText(ExeRoot, "");
        File.WriteAllText(Path.Combine(dir, "tmp"), "");

        Assert.Equal(1, Run(answerDialog: true));
    }

    [Theory]
    [InlineData(0, "安装包格式不正确。")]  // the marker's first byte
    [InlineData(1, "解压校验失败：")]      // the first entry's raw length
    [InlineData(2, "")]                    // the first entry's packed length, past the payload's end
    public void BadPayloadFailsEveryRootWithoutCreatingTheVersionFolder(int field, string reason)
    {
        byte[] exe = File.ReadAllBytes(Exe);
        int marker = IndexOf(exe, Encoding.ASCII.GetBytes("BWSPKG01"));
        // The 32-bit name length is at +12 and the UTF-8 name starts at +16. The first entry's raw
        // and packed lengths follow the name; with a name length of 10 they sit at marker+26 and
        // marker+30.
        int nameLength = BitConverter.ToInt32(exe, marker + 12);
        int rawLength = marker + 16 + nameLength;
        if (field == 0) exe[marker] = (byte)'X';
        if (field == 1)
        {
            // Raising the declared raw length by one makes the check after unpacking fail; the
            // expected message ends with the entry's name.
            BitConverter.TryWriteBytes(exe.AsSpan(rawLength), BitConverter.ToInt32(exe, rawLength) + 1);
            reason += Encoding.UTF8.GetString(exe, marker + 16, nameLength);
        }
        // 1 << 24 is 16777216 bytes. The reason stays empty, so only the common prefix is matched.
        if (field == 2) BitConverter.TryWriteBytes(exe.AsSpan(rawLength + 4), 1 << 24);
        File.WriteAllBytes(Exe, exe);

        Assert.Equal(1, Run(answerDialog: true));

        // Each root's own log must hold the reason, so every root was tried, and none kept a
        // version folder.
        foreach (string root in new[] { OverrideRoot, HomeRoot, ExeRoot, TempRoot })
        {
            Assert.Contains("不可用：" + reason, File.ReadAllText(Path.Combine(root, "launcher.log")));
            Assert.False(Directory.Exists(Path.Combine(root, "1.0.0")));
        }
    }

    /// <summary>
    /// Single throws unless the marker bytes occur exactly once.
    /// </summary>
    private static int IndexOf(byte[] data, byte[] part) =>
        Enumerable.Range(0, data.Length - part.Length).Single(i => data.AsSpan(i, part.Length).SequenceEqual(part));

    // Starts the launcher and returns its exit code; its output, with the app's, goes to Output.
    // With answerDialog, the error dialog must appear and is closed with Return.
    private int Run(bool answerDialog = false)
    {
        var psi = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Exe);
        psi.Environment["WF_HOST_HOME"] = OverrideRoot;
        psi.Environment["HOME"] = Path.Combine(dir, "home");
        psi.Environment["TMPDIR"] = Path.Combine(dir, "tmp");
        // Without XDG_DATA_HOME, mono derives LocalApplicationData from HOME, which gives
        // HomeRoot.
        psi.Environment.Remove("XDG_DATA_HOME");
        using var process = Process.Start(psi)!;
        // Reading starts before the wait, so a full stdout pipe cannot stall the launcher.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        try
        {
            if (answerDialog)
            {
                string window = "";
                // Polls up to 150 times at 200 ms, about 30 s. xdotool prints one window id per
                // line, and the first one gets Return.
                for (int i = 0; i < 150 && window == ""; i++)
                {
                    Thread.Sleep(200);
                    window = Xdotool("search", "--name", "WF");
                }
                Assert.NotEqual("", window);
                Xdotool("key", "--window", window.Split('\n')[0], "Return");
            }
            Assert.True(process.WaitForExit(60000) && output.Wait(60000));
            Output = output.Result;
            return process.ExitCode;
        }
        finally
        {
            // Kills the launcher and any app it started if an assertion threw before it exited.
            if (!process.HasExited) process.Kill(true);
        }
    }

    private static string Xdotool(params string[] args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        // Returns the trimmed stdout, which is empty while search finds no window.
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }
}
