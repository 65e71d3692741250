using System;
using System.IO;
using Xunit;

// AdBlock 全是静态状态，SystemRoot 又是整个进程共用的，测试不能并行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// 每个测试一份临时的 SystemRoot（里面放一份 hosts）和一个临时数据目录，经 Program.Main 跑命令
public class AdBlockTests : IDisposable
{
    const string Original = "# test hosts\r\n127.0.0.1 localhost\r\n";
    readonly string root, dir, hosts;

    public AdBlockTests()
    {
        root = Path.Combine(Path.GetTempPath(), "adblock-test-" + Guid.NewGuid().ToString("N"));
        string etc = Path.Combine(root, "System32", "drivers", "etc");
        Directory.CreateDirectory(etc);
        hosts = Path.Combine(etc, "hosts");
        File.WriteAllText(hosts, Original);
        dir = Path.Combine(root, "data");
        Environment.SetEnvironmentVariable("SystemRoot", root);
    }

    public void Dispose()
    {
        try { Directory.Delete(root, true); } catch { }
    }

    // 跑一次 Main，核对退出码，返回它打印的内容
    static string Run(int expect, params string[] args)
    {
        StringWriter w = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(w);
        try { Assert.Equal(expect, Program.Main(args)); }
        finally { Console.SetOut(old); }
        return w.ToString().Trim();
    }

    static int CountOf(string s, string sub)
    {
        return s.Split(new string[] { sub }, StringSplitOptions.None).Length - 1;
    }

    [Fact]
    public void OnThenOff()
    {
        string r = Run(0, "on", "--dir", dir);
        Assert.StartsWith("OK on rules=", r);
        Assert.True(int.Parse(r.Substring("OK on rules=".Length)) >= 200, r);
        Run(0, "on", "--dir", dir);
        string t = File.ReadAllText(hosts);
        Assert.Equal(1, CountOf(t, AdBlock.MARK_BEGIN));
        Assert.Contains("127.0.0.1 doubleclick.net\r\n", t);
        Assert.StartsWith("# test hosts\r\n127.0.0.1 localhost\r\n", t);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(dir, "adblock_hosts.bak")));

        Assert.StartsWith("OK off rules=", Run(0, "off", "--dir", dir));
        t = File.ReadAllText(hosts);
        Assert.DoesNotContain(AdBlock.MARK_BEGIN, t);
        Assert.DoesNotContain("doubleclick.net", t);
        Assert.Contains("127.0.0.1 localhost", t);
    }

    [Fact]
    public void RestoreNeedsBackupThenPutsBackOriginal()
    {
        Assert.Equal("ERR 没有找到备份（可能从没开启过广告拦截）", Run(1, "restore", "--dir", dir));
        Run(0, "on", "--dir", dir);
        Assert.Equal("OK restore rules=" + AdBlock.RuleCount, Run(0, "restore", "--dir", dir));
        Assert.Equal(Original, File.ReadAllText(hosts));
    }

    [Fact]
    public void SelfTestPasses()
    {
        Run(0, "selftest", "--dir", dir);
    }

    [Fact]
    public void UnknownCommandPrintsUsage()
    {
        Assert.Contains("用法", Run(2, "frob"));
    }
}
