/*
 * Dispatches command-line commands to the static AdBlock class and reads embedded resources. Main
 * picks a path from the first argument. The commands on, off and restore go through
 * AdBlock.CliApply and print its result file. The commands selftest and update each run a single
 * operation. With no command, or a leading --dir, the program enters resident mode. Every path
 * takes its data directory from DirArg. The exit code is 0 on success, 1 on failure and 2 for
 * usage.
 */
using System;
using System.IO;

/// <summary>
/// 程序入口：按第一个参数分派到各个命令，另外负责读出程序里内嵌的资源（种子规则库）。
/// </summary>
static class Program
{
    public static int Main(string[] args)
    {
        // With no arguments the command is empty, which falls through to Resident below.
        string cmd = args.Length > 0 ? args[0] : "";
        string dir = DirArg(args);
        if (cmd == "on" || cmd == "off" || cmd == "restore")
        {
            int rc = AdBlock.CliApply(args);
            Console.WriteLine(AdBlock.ReadResultFile());
            // The intent is saved only after a successful on or off; restore leaves the saved
            // on/off intent as it was.
            if (rc == 0 && cmd != "restore") AdBlock.SetIntent(cmd == "on");
            return rc;
        }
        if (cmd == "selftest")
        {
            // selftest sets the directory directly instead of going through Init.
            AdBlock.Dir = dir;
            return AdBlock.SelfTestCli();
        }
        // When the second argument is --dir, no URL was given, so update falls to Usage and
        // returns 2.
        if (cmd == "update" && args.Length > 1 && args[1] != "--dir") return Update(args[1], dir);
        if (cmd == "" || cmd == "--dir") return Resident(dir);
        Usage();
        return 2;
    }

    // 在线更新规则库：下载成功且条数够才换上，并存成数据目录里的规则文件
    static int Update(string url, string dir)
    {
        AdBlock.Init(dir);
        string err, body;
        if (!AdBlock.UpdateRules(url, out err, out body))
        {
            Console.WriteLine("ERR " + err);
            return 1;
        }
        Console.WriteLine("OK rules=" + AdBlock.RuleCount);
        return 0;
    }

    // 常驻：报一行状态；用户要开着拦截，就守听 127.0.0.1 的 80/443 并逐条报出拦截，回车或输入结束时退出
    static int Resident(string dir)
    {
        AdBlock.Init(dir);
        Console.WriteLine("hosts 拦截段：" + (AdBlock.IsEnabled() ? "已写入" : "没有") + "；hosts 可写：" + (AdBlock.CanWriteHosts() ? "是" : "否")
            + "；规则 " + AdBlock.RuleCount + " 条；今日拦截 " + AdBlock.TodayCount + " 次，累计 " + AdBlock.TotalCount + " 次；最近一次："
            + (AdBlock.LastDomain.Length > 0 ? AdBlock.LastDomain + " " + AdBlock.LastTime : "无"));
        if (!AdBlock.WantOn)
        {
            Console.WriteLine("广告拦截已关闭，用 on 开启");
            return 1;
        }
        // The handler is set before StartSink, so the first blocked connection is already printed.
        AdBlock.OnBlocked = delegate(string domain, int today)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " 已拦截 " + domain + "（今日第 " + today + " 次）");
        };
        AdBlock.StartSink();
        if (AdBlock.SinkInfo.Length > 0) Console.WriteLine(AdBlock.SinkInfo);
        // SinkInfo is printed first, so a failed start still shows its text before returning 1.
        if (!AdBlock.SinkActive) return 1;
        Console.WriteLine("正在守听 127.0.0.1:80 / 443，回车退出");
        Console.ReadLine();
        AdBlock.StopSink();
        return 0;
    }

    // --dir 后面那个就是数据目录；没给就用空串（EnsureDir 会换成默认目录）
    static string DirArg(string[] args)
    {
        // The test i + 1 < Length stops before the last argument, so a trailing --dir with no
        // value yields "". Example: {"on","--dir","D"} matches at i = 1 and returns "D".
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--dir") return args[i + 1];
        return "";
    }

    static void Usage()
    {
        Console.WriteLine("用法：");
        Console.WriteLine("  AdBlock on [--dir 数据目录]         开启（改 hosts + 刷 DNS）");
        Console.WriteLine("  AdBlock off [--dir 数据目录]        关闭并还原");
        Console.WriteLine("  AdBlock restore [--dir 数据目录]    用备份原样覆盖 hosts");
        Console.WriteLine("  AdBlock selftest [--dir 数据目录]   自检");
        Console.WriteLine("  AdBlock update 网址 [--dir 数据目录] 在线更新规则库");
        Console.WriteLine("  AdBlock [--dir 数据目录]            常驻：报状态，守听 80/443 统计拦截");
    }

    // 取本程序集里内嵌资源的全部字节；没有这个资源就返回 null
    public static byte[] ResBytes(string name)
    {
        using (Stream s = typeof(Program).Assembly.GetManifestResourceStream(name))
        {
            if (s == null) return null;
            MemoryStream ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
