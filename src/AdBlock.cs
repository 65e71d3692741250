using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

/// <summary>
/// seldenia·全局广告拦截（Windows 版）。改系统 hosts：把规则库里的广告/跟踪域名指到
/// 127.0.0.1，拦截内容作为带标记的一段追加在 hosts 末尾，关闭时整段移除。
/// </summary>
static class AdBlock
{
    internal static readonly string MARK_BEGIN = "# ==== VALTENO-ADBLOCK BEGIN ==== (added by RaltaTo AdBlock; removed automatically when turned off; do not edit)";
    internal static readonly string MARK_END = "# ==== VALTENO-ADBLOCK END ====";
    static readonly string BLOCK_IP = "127.0.0.1";

    public static string Dir = "";
    static readonly object Lk = new object();
    public static HashSet<string> Rules = new HashSet<string>();
    static List<TcpListener> sinks = new List<TcpListener>();
    static volatile bool sinkWanted = false;
    public static bool SinkActive = false;
    public static string SinkInfo = "";
    public static int TodayCount = 0, TotalCount = 0;
    public static string LastDomain = "", LastTime = "";
    static string statDate = "";
    static DateTime lastSave = DateTime.MinValue;
    static Dictionary<string, DateTime> toastAt = new Dictionary<string, DateTime>();
    public static Action<string, int> OnBlocked = null;   // (域名, 今日第几次)

    static Encoding HostsEnc = Encoding.Latin1;   // hosts 按 Latin-1 读写：1 字节/字符，原样往返

    // ───── 路径 ─────
    public static string HostsPath
    {
        get
        {
            string root = Environment.GetEnvironmentVariable("SystemRoot");
            if (string.IsNullOrEmpty(root)) root = @"C:\Windows";
            return Path.Combine(Path.Combine(Path.Combine(Path.Combine(root, "System32"), "drivers"), "etc"), "hosts");
        }
    }
    static string BakPath { get { return Path.Combine(Dir, "adblock_hosts.bak"); } }
    static string RulesFile { get { return Path.Combine(Dir, "adblock_rules.txt"); } }
    static string StatsFile { get { return Path.Combine(Dir, "adblock_stats.txt"); } }
    public static string ResultFile { get { return Path.Combine(Dir, "adblock_result.txt"); } }

    public static void EnsureDir()
    {
        if (string.IsNullOrEmpty(Dir))
            Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "seldenia");
        try { Directory.CreateDirectory(Dir); } catch { }
    }

    // ───── 开关意愿文件 ─────
    public static string IntentFile { get { return Path.Combine(Dir, "adblock_intent.txt"); } }

    public static bool WantOn
    {
        get { try { return File.Exists(IntentFile) && File.ReadAllText(IntentFile, Encoding.UTF8).Trim() == "1"; } catch { return false; } }
    }

    public static void SetIntent(bool on)
    {
        try { EnsureDir(); File.WriteAllText(IntentFile, on ? "1" : "0", Encoding.UTF8); } catch { }
    }

    public static void Init(string dir)
    {
        Dir = dir; EnsureDir();
        LoadRules(); LoadStats();
    }

    // ───── 规则库（hosts 格式，每行一个域名，127.0.0.1 前缀可有可无） ─────
    public static void LoadRules()
    {
        HashSet<string> fresh = new HashSet<string>();
        string txt = null;

        // 1) 用户自己那份（程序可以通过在线更新把它刷新）
        try { if (File.Exists(RulesFile)) txt = File.ReadAllText(RulesFile, Encoding.UTF8); } catch { }

        // 2) 没有就用程序自带的那份种子规则
        if (string.IsNullOrEmpty(txt))
        {
            try { byte[] b = Program.ResBytes("adblock_rules.txt"); if (b != null) txt = Encoding.UTF8.GetString(b); } catch { }
        }

        if (!string.IsNullOrEmpty(txt)) ParseRules(txt, fresh);

        // 只有解析到一定数量的域名才真正换上去，否则保留之前的规则库
        if (fresh.Count >= 20)
            lock (Lk) { Rules = fresh; }
    }

    // 从任意 hosts 风格的文本里抽出域名，认不出来的行一律忽略
    public static int ParseRules(string txt, HashSet<string> into)
    {
        string[] lines = txt.Replace("\r", "").Split('\n');
        foreach (string raw in lines)
        {
            string s = raw.Trim();
            if (s.Length == 0) continue;
            if (s[0] == '#') continue;
            int hash = s.IndexOf('#');
            if (hash >= 0) s = s.Substring(0, hash).Trim();   // 去掉行尾注释
            int sp = Math.Max(s.LastIndexOf(' '), s.LastIndexOf('\t'));
            if (sp >= 0) s = s.Substring(sp + 1).Trim();   // 去掉前面的 IP
            s = s.TrimEnd('.').ToLowerInvariant();
            if (s.Length < 4 || s.IndexOf('.') < 0) continue;   // 至少要有一个点
            if (s.IndexOf(' ') >= 0 || s.IndexOf('\t') >= 0 || s.IndexOf('/') >= 0 || s.IndexOf('\\') >= 0) continue;
            into.Add(s);
        }
        return into.Count;
    }

    // 精确匹配 + 往上逐级匹配父域名（dsp.doubleclick.net 命中 doubleclick.net）
    public static bool MatchDomain(string d)
    {
        if (string.IsNullOrEmpty(d)) return false;
        d = d.Trim().TrimEnd('.').ToLowerInvariant();
        if (d.Length < 4 || d.IndexOf('.') < 0) return false;
        if (d == "localhost" || d.EndsWith(".local") || d.EndsWith(".localdomain")) return false;
        // 是个 IP 就不拦
        bool isIp = true;
        for (int i = 0; i < d.Length; i++) { char c = d[i]; if (c != '.' && (c < '0' || c > '9')) { isIp = false; break; } }
        if (isIp) return false;

        HashSet<string> set = Rules;
        if (set.Contains(d)) return true;
        for (int dot = d.IndexOf('.'); dot >= 0 && dot + 1 < d.Length; dot = d.IndexOf('.', dot + 1))
        {
            string suffix = d.Substring(dot + 1);
            if (set.Contains(suffix)) return true;
        }
        return false;
    }

    // ───── 在线更新规则库 ─────
    public static bool UpdateRules(string url, out string err, out string body)
    {
        err = ""; body = "";
        try
        {
            using (WebClient wc = new WebClient())
            {
                wc.Encoding = Encoding.UTF8;
                wc.Headers.Add("User-Agent", "VALTENO-PC-AdBlock/1.0");
                body = wc.DownloadString(url);
            }
        }
        catch (Exception e) { err = e.Message; return false; }

        HashSet<string> fresh = new HashSet<string>();
        ParseRules(body, fresh);
        if (fresh.Count < 20) { err = "规则内容太少（" + fresh.Count + " 条），已忽略"; return false; }

        try { File.WriteAllText(RulesFile, body, new UTF8Encoding(false)); }
        catch (Exception e) { err = "规则已下载但写入失败：" + e.Message; return false; }

        lock (Lk) { Rules = fresh; }
        return true;
    }

    public static int RuleCount { get { lock (Lk) { return Rules.Count; } } }

    // ───── hosts 文件 ─────
    public static string ReadHosts()
    {
        try { return File.ReadAllText(HostsPath, HostsEnc); } catch { return null; }
    }

    // 检查 hosts 文本：只放行 空行 / 注释 / 「IP 主机名」 三种行
    static bool HostsContentSafe(string text, out string why)
    {
        why = "";
        if (text == null) { why = "内容为空"; return false; }
        if (text.Length > 4 * 1024 * 1024) { why = "内容过大"; return false; }
        string[] lines = text.Replace("\r", "").Split('\n');
        if (lines.Length > 60000) { why = "行数过多"; return false; }
        System.Text.RegularExpressions.Regex okLine = new System.Text.RegularExpressions.Regex(@"^\s*(#.*)?$|^\s*(\d{1,3}\.){3}\d{1,3}\s+([A-Za-z0-9][A-Za-z0-9\-\.]{0,252})$");
        int bad = 0;
        foreach (string l in lines)
        {
            if (l.Length == 0) continue;
            if (!okLine.IsMatch(l))
            {
                bad++;
                if (bad <= 3) why = (why == "" ? "" : why + "; ") + "非法行：" + (l.Length > 60 ? l.Substring(0, 60) : l);
            }
        }
        if (bad > 0) { why = "共 " + bad + " 行非法（" + why + "）"; return false; }
        return true;
    }

    public static bool IsEnabled()
    {
        string t = ReadHosts();
        return t != null && t.IndexOf(MARK_BEGIN, StringComparison.Ordinal) >= 0;
    }

    // 这台电脑的 hosts 到底能不能改
    public static bool CanWriteHosts()
    {
        try { using (FileStream fs = new FileStream(HostsPath, FileMode.Open, FileAccess.ReadWrite)) { return true; } }
        catch { return false; }
    }

    // 从 hosts 正文里剥掉我们那一段；没有就原样返回
    public static string StripBlock(string text)
    {
        if (text == null) return "";
        int b = text.IndexOf(MARK_BEGIN, StringComparison.Ordinal);
        if (b < 0) return text;
        int e = text.IndexOf(MARK_END, b, StringComparison.Ordinal);
        int cut = (e < 0) ? text.Length : (e + MARK_END.Length);
        while (cut < text.Length && (text[cut] == '\r' || text[cut] == '\n')) cut++;
        string head = text.Substring(0, b).TrimEnd('\r', '\n');
        string tail = text.Substring(Math.Min(cut, text.Length)).TrimStart('\r', '\n');
        if (head.Length == 0) return tail;
        if (tail.Length == 0) return head + "\r\n";
        return head + "\r\n\r\n" + tail;
    }

    // 拼出「开启后的 hosts」：原文不变，末尾追加我们自己的一段
    public static string BuildEnabledText(string original)
    {
        string clean = StripBlock(original == null ? "" : original);
        List<string> list = new List<string>(Rules);
        list.Sort(StringComparer.Ordinal);
        StringBuilder sb = new StringBuilder();
        sb.Append(clean.TrimEnd('\r', '\n'));
        if (sb.Length > 0) sb.Append("\r\n\r\n");
        sb.Append(MARK_BEGIN).Append("\r\n");
        sb.Append("# ").Append(list.Count).Append(" ad/tracking domains -> 127.0.0.1; turn the switch off on the RaltaTo login page to remove this block\r\n");
        for (int i = 0; i < list.Count; i++)
            sb.Append(BLOCK_IP).Append(' ').Append(list[i]).Append("\r\n");
        sb.Append(MARK_END).Append("\r\n");
        return sb.ToString();
    }

    public static bool Apply(bool on, out string err)
    {
        err = "";
        try
        {
            string cur = ReadHosts();
            if (cur == null) { err = "读不到 hosts 文件"; return false; }

            // 备份只保留「这台电脑的原始 hosts」。第一次开启时存一份，之后绝不再覆盖；
            // 就算原文里已经被我们改过，存下的也是剥掉拦截段后的原文（StripBlock 负责这件事）
            if (on)
            {
                if (!File.Exists(BakPath))
                {
                    File.WriteAllText(BakPath, StripBlock(cur), HostsEnc);
                }
            }

            string nt = on ? BuildEnabledText(cur) : StripBlock(cur);
            File.WriteAllText(HostsPath, nt, HostsEnc);
            return true;
        }
        catch (Exception e) { err = e.Message; return false; }
    }

    // 万一自动关闭失败，留了一份原始文件，用户手动也能把自己的 hosts 还原过来
    public static bool RestoreBackup(out string err)
    {
        err = "";
        try
        {
            if (!File.Exists(BakPath)) { err = "没有找到备份（可能从没开启过广告拦截）"; return false; }
            string body = File.ReadAllText(BakPath, HostsEnc);
            File.WriteAllText(HostsPath, body, HostsEnc);
            return true;
        }
        catch (Exception e) { err = e.Message; return false; }
    }

    public static void FlushDns()
    {
        try
        {
            ProcessStartInfo si = new ProcessStartInfo("ipconfig", "/flushdns");
            si.UseShellExecute = false; si.CreateNoWindow = true;
            using (Process p = Process.Start(si))
            {
                if (p != null) { p.WaitForExit(8000); }
            }
        }
        catch { }
    }

    // ───── 本地「黑洞」口：80 / 443 都有人在听 ─────
    // 读到 HTTP 的 Host 或是 TLS 的 SNI、命中规则库就记一次拦截，然后立刻断开；
    // 没命中的也立刻断开。
    public static void StartSink()
    {
        sinkWanted = true;
        if (SinkActive) return;
        SinkInfo = "";
        try
        {
            int ok = 0;
            int[] ports = { 80, 443 };
            for (int i = 0; i < ports.Length; i++)
            {
                try
                {
                    TcpListener s = new TcpListener(IPAddress.Loopback, ports[i]);
                    s.Start();
                    sinks.Add(s);
                    Thread t = new Thread(SinkAccept); t.IsBackground = true;
                    t.Start(s);
                    ok++;
                }
                catch (Exception e)
                {
                    if (SinkInfo.Length > 0) SinkInfo += "；";
                    SinkInfo += "端口 " + ports[i] + " 没能守听（" + e.Message + "）";
                }
            }
            SinkActive = ok > 0;
        }
        catch (Exception e) { SinkInfo = e.Message; SinkActive = false; }
    }

    public static void StopSink()
    {
        sinkWanted = false;
        try { for (int i = 0; i < sinks.Count; i++) { try { sinks[i].Stop(); } catch { } } } catch { }
        sinks.Clear();
        SinkActive = false;
        SaveStats(true);   // 节流没写进去的计数，停下时补写
    }

    static void SinkAccept(object arg)
    {
        TcpListener srv = (TcpListener)arg;
        while (sinkWanted)
        {
            TcpClient c = null;
            try { c = srv.AcceptTcpClient(); } catch { break; }
            try
            {
                ThreadPool.QueueUserWorkItem(delegate(object st) { HandleConn((TcpClient)st); }, c);
            }
            catch { try { c.Close(); } catch { } }
        }
    }

    static void HandleConn(TcpClient c)
    {
        try
        {
            c.ReceiveTimeout = 1500; c.SendTimeout = 1500;
            NetworkStream s = c.GetStream();
            byte[] buf = new byte[8192];
            int n = 0;
            try { n = s.Read(buf, 0, buf.Length); } catch { }
            if (n <= 0) { try { c.Close(); } catch { } return; }

            string host = null;
            if (buf[0] == 0x16)
            {
                // TLS：把整条 ClientHello 记录读齐，再从里面抠 SNI
                int need = 0;
                if (n >= 5) need = 5 + ((buf[3] << 8) | buf[4]);
                while (n < need && n < buf.Length)
                {
                    int r = 0;
                    try { r = s.Read(buf, n, buf.Length - n); } catch { }
                    if (r <= 0) break;
                    n += r;
                }
                host = ParseSni(buf, n);
            }
            else
            {
                host = ParseHost(buf, n);
            }
            if (host != null && MatchDomain(host)) ReportBlocked(host);
            try { c.Close(); } catch { }
        }
        catch { try { c.Close(); } catch { } }
    }

    // ───── 从字节流里把域名/SNI 抠出来 ─────
    public static string ParseHost(byte[] b, int n)
    {
        try
        {
            string all = Encoding.ASCII.GetString(b, 0, n);
            string[] lines = all.Replace("\r", "").Split('\n');
            for (int i = 0; i < lines.Length && i < 60; i++)
            {
                string l = lines[i].Trim();
                if (l.Length == 0) { if (i > 0) break; else continue; }
                if (l.Length > 5 && string.Compare(l.Substring(0, 5), "Host:", true) == 0)
                {
                    string h = l.Substring(5).Trim();
                    int col = h.IndexOf(':');
                    if (col >= 0) h = h.Substring(0, col);
                    return h.Trim().TrimEnd('.').ToLowerInvariant();
                }
            }
        }
        catch { }
        return null;
    }

    // 从 TLS ClientHello 的扩展里挑出 server_name（SNI）。只读这一包，不解密也不回包
    public static string ParseSni(byte[] b, int len)
    {
        try
        {
            if (len < 45 || b[0] != 0x16) return null;
            int p = 5;                       // 记录层：类型1 版本2 长度2
            if (b[p] != 0x01) return null;   // 不是 ClientHello
            p += 4;                          // 握手类型1 + 长度3
            p += 2 + 32;                     // 版本2 + 客户端随机数32
            if (p >= len) return null;
            int idLen = b[p]; p += 1 + idLen;              // 会话ID
            if (p + 2 > len) return null;
            int cipLen = (b[p] << 8) | b[p + 1]; p += 2 + cipLen;    // 密码套件
            if (p + 1 > len) return null;
            int cmpLen = b[p]; p += 1 + cmpLen;            // 压缩方法
            if (p + 2 > len) return null;
            int extLen = (b[p] << 8) | b[p + 1]; p += 2;
            int end = Math.Min(len, p + extLen);
            while (p + 4 <= end)
            {
                int type = (b[p] << 8) | b[p + 1];
                int dlen = (b[p + 2] << 8) | b[p + 3];
                p += 4;
                if (type == 0x0000)          // server_name
                {
                    // 列表长度2 + 类型1(host_name=0) + 主机名长度2 + 主机名ASCII
                    if (p + 5 > end) return null;
                    int nameLen = (b[p + 3] << 8) | b[p + 4];
                    if (p + 5 + nameLen > end) return null;
                    string name = Encoding.ASCII.GetString(b, p + 5, nameLen);
                    return name.TrimEnd('.').ToLowerInvariant();
                }
                p += dlen;
            }
        }
        catch { }
        return null;
    }

    // ───── 统计 ─────
    static void LoadStats()
    {
        try
        {
            if (!File.Exists(StatsFile)) return;
            string txt = File.ReadAllText(StatsFile, Encoding.UTF8);
            string[] ps = txt.Split('|');
            if (ps.Length >= 4)
            {
                statDate = ps[0];
                TodayCount = SafeInt(ps[1]); TotalCount = SafeInt(ps[2]); LastDomain = ps[3];
                if (ps.Length >= 5) LastTime = ps[4];
            }
            if (statDate != DateTime.Now.ToString("yyyy-MM-dd")) { statDate = DateTime.Now.ToString("yyyy-MM-dd"); TodayCount = 0; }
        }
        catch { }
    }
    static int SafeInt(string s) { int v; int.TryParse(s, out v); return v; }

    static void SaveStats(bool force)
    {
        DateTime now = DateTime.Now;
        if (!force && (now - lastSave).TotalSeconds < 2) return;
        lastSave = now;
        string line;
        try
        {
            line = DateTime.Now.ToString("yyyy-MM-dd") + "|" + TodayCount + "|" + TotalCount + "|" + LastDomain + "|" + LastTime;
            File.WriteAllText(StatsFile, line, Encoding.UTF8);
        }
        catch { }
    }

    public static void ReportBlocked(string domain)
    {
        int t;
        bool toast = false;
        string today;
        lock (Lk)
        {
            today = DateTime.Now.ToString("yyyy-MM-dd");
            if (statDate != today) { statDate = today; TodayCount = 0; }
            TodayCount++; TotalCount++;
            LastDomain = domain; LastTime = DateTime.Now.ToString("HH:mm:ss");
            t = TodayCount;
            DateTime last;
            if (!toastAt.TryGetValue(domain, out last) || (DateTime.Now - last).TotalSeconds > 15)
            {
                toastAt[domain] = DateTime.Now; toast = true;
            }
            if (toastAt.Count > 500) toastAt.Clear();
        }
        SaveStats(false);
        if (toast && OnBlocked != null) { try { OnBlocked(domain, t); } catch { } }
    }

    // 跨天清零
    public static void ResetTodayIfNeeded()
    {
        lock (Lk)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd");
            if (statDate != now) { statDate = now; TodayCount = 0; SaveStats(true); }
        }
    }

    // ───── 命令行入口 ─────
    // on  [--dir 数据目录]       开启（改 hosts + 刷 DNS）
    // off [--dir 数据目录]       关闭并还原
    // restore [--dir 数据目录]   用备份原样覆盖 hosts
    public static int CliApply(string[] args)
    {
        string mode = "on";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--dir" && i + 1 < args.Length) Dir = args[i + 1];
            if (args[i] == "on") mode = "on";
            if (args[i] == "off") mode = "off";
            if (args[i] == "restore") mode = "restore";
        }
        EnsureDir();
        LoadRules();
        string err; bool ok;
        if (mode == "restore") ok = RestoreBackup(out err);
        else ok = Apply(mode == "on", out err);
        if (ok) FlushDns();
        try
        {
            string r = ok ? ("OK " + mode + " rules=" + RuleCount) : ("ERR " + err);
            File.WriteAllText(ResultFile, r, Encoding.UTF8);
        }
        catch { }
        return ok ? 0 : 1;
    }

    public static string ReadResultFile()
    {
        try { if (File.Exists(ResultFile)) return File.ReadAllText(ResultFile, Encoding.UTF8).Trim(); } catch { }
        return "";
    }

    public static void ClearResultFile()
    {
        try { if (File.Exists(ResultFile)) File.Delete(ResultFile); } catch { }
    }

    public static int SelfTestCli()
    {
        StringBuilder log = new StringBuilder();
        int fail = 0;
        Action<string, bool> chk = delegate(string name, bool ok)
        {
            log.Append((ok ? "[OK] " : "[FAIL] ") + name + "\r\n");
            if (!ok) fail++;
        };
        EnsureDir();
        try
        {
            LoadRules();
            chk("规则库载入 ≥200 条（实际 " + RuleCount + "）", RuleCount >= 200);
            chk("规则含 doubleclick.net", Rules.Contains("doubleclick.net"));
            chk("规则含国产广告域 ads.toutiao.com", Rules.Contains("ads.toutiao.com"));

            HashSet<string> parsed = new HashSet<string>();
            ParseRules("0.0.0.0\tads.toutiao.com\r\n", parsed);
            chk("TAB 分隔的 hosts 行也能解析", parsed.Contains("ads.toutiao.com"));

            // 匹配
            chk("子域匹配 stats.g.doubleclick.net", MatchDomain("stats.g.doubleclick.net"));
            chk("精确匹配 gdt.qq.com", MatchDomain("gdt.qq.com"));
            chk("普通域名不误伤 example.com", !MatchDomain("example.com"));
            chk("localhost 不拦", !MatchDomain("localhost"));
            chk("IP 不拦", !MatchDomain("127.0.0.1"));
            chk("匠车堂服务器（IP）不拦", !MatchDomain("203.0.113.10"));   // 匠车堂自己的服务器不在黑名单里

            // hosts 文本的拼接 / 清理 / 幂等
            string orig = "# sample\r\n127.0.0.1 localhost\r\n";
            string on = BuildEnabledText(orig);
            chk("开启后含拦截段标记", on.IndexOf(MARK_BEGIN) >= 0 && on.IndexOf(MARK_END) >= 0);
            chk("开启后保留原有内容", on.IndexOf("127.0.0.1 localhost") >= 0);
            chk("开启后含 127.0.0.1 doubleclick.net", on.IndexOf("127.0.0.1 doubleclick.net") >= 0);
            string off = StripBlock(on);
            chk("关闭后拦截段被移除", off.IndexOf(MARK_BEGIN) < 0 && off.IndexOf("doubleclick.net") < 0);
            chk("关闭后原有内容还在", off.IndexOf("127.0.0.1 localhost") >= 0);
            string on2 = BuildEnabledText(on);
            chk("重复开启不叠加（幂等）", CountOf(on2, MARK_BEGIN) == 1);
            chk("坏文件（只有头没有尾）也能清干净", StripBlock("# a\r\n" + MARK_BEGIN + "\r\n127.0.0.1 x.com\r\n").IndexOf(MARK_BEGIN) < 0);

            // 标记经过 hosts 编码 GetBytes→GetString 往返后还能识别（IsEnabled 靠的就是这个）
            string st = HostsEnc.GetString(HostsEnc.GetBytes(on));
            chk("标记经 hosts 编码往返仍能识别（IsEnabled 语义）", st.IndexOf(MARK_BEGIN, StringComparison.Ordinal) >= 0);
            chk("往返后关闭仍能清掉拦截段", StripBlock(st).IndexOf("doubleclick.net") < 0 && StripBlock(st).IndexOf("127.0.0.1 localhost") >= 0);

            // HTTP Host / TLS SNI 解析
            byte[] h = Encoding.ASCII.GetBytes("GET /x HTTP/1.1\r\nHost: ads.toutiao.com:8080\r\nUser-Agent: x\r\n\r\n");
            chk("HTTP Host 解析（带端口）", ParseHost(h, h.Length) == "ads.toutiao.com");
            h = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nhost: PIXEL.FACEBOOK.COM\r\n\r\n");
            chk("HTTP Host 解析（大小写不敏感）", ParseHost(h, h.Length) == "pixel.facebook.com");
            byte[] tls = BuildTestClientHello("t7z.cupid.iqiyi.com");
            chk("TLS SNI 解析", ParseSni(tls, tls.Length) == "t7z.cupid.iqiyi.com");
            chk("TLS 非 ClientHello 返回空", ParseSni(new byte[] { 0x16, 3, 1, 0, 5, 2, 0, 0, 0, 0 }, 10) == null);

            chk("数据目录存在", Directory.Exists(Dir));
        }
        catch (Exception e) { log.Append("[FAIL] 自检异常：" + e.Message + "\r\n"); fail++; }

        log.Append("VALTENO-ADBLOCK-SELFTEST 失败 " + fail + " 项 / 共若干项\r\n");
        try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "valteno_adblock_selftest.txt"), log.ToString(), Encoding.UTF8); } catch { }
        return fail == 0 ? 0 : 1;
    }

    static int CountOf(string s, string sub)
    {
        int n = 0, i = 0;
        while ((i = s.IndexOf(sub, i, StringComparison.Ordinal)) >= 0) { n++; i += sub.Length; }
        return n;
    }

    // 手搓一个带 SNI 扩展的 ClientHello，只供自检用
    public static byte[] BuildTestClientHello(string host)
    {
        List<byte> ch = new List<byte>();
        ch.Add(0x03); ch.Add(0x03);      // 版本
        for (int i = 0; i < 32; i++) ch.Add((byte)i); // random
        ch.Add(0x00);                    // session id len
        ch.Add(0x00); ch.Add(0x02); ch.Add(0x13); ch.Add(0x01); // 一套密码套件
        ch.Add(0x01); ch.Add(0x00);      // 压缩方法

        byte[] hn = Encoding.ASCII.GetBytes(host);
        // server_name 列表：列表长度2 + 类型1(host_name=0) + 主机名长度2 + 主机名
        List<byte> sni = new List<byte>();
        int listLen = 3 + hn.Length;
        sni.Add((byte)(listLen >> 8)); sni.Add((byte)listLen);
        sni.Add(0x00);                // host_name
        sni.Add((byte)(hn.Length >> 8)); sni.Add((byte)hn.Length);
        sni.AddRange(hn);
        // 扩展 = type(2) + len(2) + 数据
        List<byte> ext = new List<byte>();
        ext.Add(0x00); ext.Add(0x00);                       // type=server_name(0)
        ext.Add((byte)(sni.Count >> 8)); ext.Add((byte)sni.Count);
        ext.AddRange(sni);
        // 扩展总长
        int extTotal = ext.Count;
        ch.Add((byte)(extTotal >> 8)); ch.Add((byte)extTotal);
        ch.AddRange(ext);

        List<byte> hs = new List<byte>();
        hs.Add(0x01);       // ClientHello
        int cl = ch.Count;
        hs.Add((byte)(cl >> 16)); hs.Add((byte)(cl >> 8)); hs.Add((byte)cl);
        hs.AddRange(ch);

        List<byte> rec = new List<byte>();
        rec.Add(0x16); rec.Add(0x03); rec.Add(0x01);
        int rl = hs.Count;
        rec.Add((byte)(rl >> 8)); rec.Add((byte)rl);
        rec.AddRange(hs);
        return rec.ToArray();
    }
}
