/*
 * Runs Program.Main end to end against a throwaway hosts file and data directory. The constructor
 * builds a hosts file under a temporary root in the System32\drivers\etc layout and points
 * SystemRoot at that root. Dispose deletes the whole tree. Run calls Main with a redirected
 * console and checks the exit code. The tests then inspect the hosts file, the backup, AdBlock's
 * static counters and the sink's loopback listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
        // Empty input makes the resident mode's ReadLine return at once instead of waiting for
        // Enter.
        Console.SetIn(new StringReader(""));
        try { Assert.Equal(expect, Program.Main(args)); }
        finally { Console.SetOut(old); }
        return w.ToString().Trim();
    }

    static int CountOf(string s, string sub)
    {
        // Splitting on sub gives one more piece than there are matches: "a#b#c" split on "#" gives
        // 3 pieces, so the count is 2.
        return s.Split(new string[] { sub }, StringSplitOptions.None).Length - 1;
    }

    [Fact]
    public void OnThenOff()
    {
        string r = Run(0, "on", "--dir", dir);
        Assert.StartsWith("OK on rules=", r);
        // At least 200 rules shows the seed list was loaded without any update run.
        Assert.True(int.Parse(r.Substring("OK on rules=".Length)) >= 200, r);
        // A second on must not add a second marked block or overwrite the backup with the
        // already-changed hosts file.
        Run(0, "on", "--dir", dir);
        string t = File.ReadAllText(hosts);
        Assert.Equal(1, CountOf(t, AdBlock.MARK_BEGIN));
        Assert.Contains("127.0.0.1 doubleclick.net\r\n", t);
        Assert.StartsWith("# test hosts\r\n127.0.0.1 localhost\r\n", t);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(dir, "adblock_hosts.bak")));
        Assert.True(AdBlock.WantOn);

        Assert.StartsWith("OK off rules=", Run(0, "off", "--dir", dir));
        t = File.ReadAllText(hosts);
        Assert.DoesNotContain(AdBlock.MARK_BEGIN, t);
        Assert.DoesNotContain("doubleclick.net", t);
        Assert.Contains("127.0.0.1 localhost", t);
        // After off the saved intent is off, so the resident run exits with 1 without starting the
        // sink.
        Assert.Contains("广告拦截已关闭", Run(1, "--dir", dir));
    }

    [Fact]
    public void RestoreNeedsBackupThenPutsBackOriginal()
    {
        Assert.Equal("ERR 没有找到备份（可能从没开启过广告拦截）", Run(1, "restore", "--dir", dir));
        Run(0, "on", "--dir", dir);
        Assert.Equal("OK restore rules=" + AdBlock.RuleCount, Run(0, "restore", "--dir", dir));
        Assert.Equal(Original, File.ReadAllText(hosts));
    }

    // 发一段数据给本机的黑洞口，读到对方断开为止：它处理完才断开，所以返回时这次连接已经计过数（读有超时上限）
    static void Send(int port, byte[] data)
    {
        using (TcpClient c = new TcpClient("127.0.0.1", port))
        {
            // If the peer stays silent, Read throws IOException after 5 seconds; that exception is
            // caught so Send still returns.
            c.ReceiveTimeout = 5000;
            NetworkStream s = c.GetStream();
            s.Write(data, 0, data.Length);
            try { while (s.Read(new byte[64], 0, 64) > 0) { } } catch (IOException) { }
        }
    }

    [Fact]
    public void SinkCountsOnlyRuleDomains()
    {
        Run(0, "on", "--dir", dir);
        List<string> seen = new List<string>();
        // Adds are locked so the list stays consistent if the callback is raised from another
        // thread.
        AdBlock.OnBlocked = delegate(string domain, int today) { lock (seen) seen.Add(domain); };
        int before = AdBlock.TodayCount;
        AdBlock.StartSink();
        try
        {
            Assert.True(AdBlock.SinkActive, AdBlock.SinkInfo);
            Send(80, Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: ads.toutiao.com\r\n\r\n"));
            Send(443, AdBlock.BuildTestClientHello("gdt.qq.com"));
            Send(80, Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: example.com\r\n\r\n"));
            // The loop polls for up to 100 × 50 ms = 5 s for the two expected blocks. example.com
            // is not in the rules, so the count must end at before + 2.
            for (int i = 0; i < 100 && AdBlock.TodayCount < before + 2; i++) Thread.Sleep(50);
        }
        finally { AdBlock.StopSink(); AdBlock.OnBlocked = null; }
        Assert.Equal(before + 2, AdBlock.TodayCount);
        // The order holds because each Send waits for the sink to close the connection before the
        // next one starts.
        Assert.Equal(new string[] { "ads.toutiao.com", "gdt.qq.com" }, seen.ToArray());
    }

    [Fact]
    public void UpdateTakesListAndRefusesShortOne()
    {
        // Binding to port 0 gets a free port; the listener is stopped so HttpListener can take
        // that same port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        HttpListener http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        // A one-element array lets the server thread see each new body the test stores in
        // served[0].
        string[] served = new string[1];
        Thread t = new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = http.GetContext();
                    byte[] b = Encoding.UTF8.GetBytes(served[0]);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch { }
        });
        t.IsBackground = true;
        t.Start();
        try
        {
            StringBuilder list = new StringBuilder("# made-up list\n");
            for (int i = 0; i < 25; i++) list.Append("0.0.0.0 ad" + i + ".made-up-ads.test\n");
            served[0] = list.ToString();
            Assert.Equal("OK rules=25", Run(0, "update", url + "list.txt", "--dir", dir));
            Run(0, "on", "--dir", dir);
            string h = File.ReadAllText(hosts);
            Assert.Contains("127.0.0.1 ad0.made-up-ads.test\r\n", h);
            Assert.Contains("127.0.0.1 ad24.made-up-ads.test\r\n", h);
            Assert.DoesNotContain("doubleclick.net", h);

            served[0] = "0.0.0.0 ad99.made-up-ads.test\n";
            // The one-entry list is refused, and the checks below show the 25 rules already loaded
            // stay in use.
            Assert.Equal("ERR 规则内容太少（1 条），已忽略", Run(1, "update", url + "list.txt", "--dir", dir));
            Assert.Equal(25, AdBlock.RuleCount);
            Assert.True(AdBlock.MatchDomain("ad24.made-up-ads.test"));
        }
        finally { http.Stop(); }
    }

    [Fact]
    public void SelfTestPasses()
    {
        Run(0, "selftest", "--dir", dir);
    }

    [Fact]
    public void UnknownCommandOrMissingUrlPrintsUsage()
    {
        Assert.Contains("用法", Run(2, "frob"));
        // With --dir in the URL slot there is no URL, so update prints usage and exits with 2.
        Assert.Contains("用法", Run(2, "update", "--dir", dir));
    }
}
