using System;
using System.IO;

/// <summary>
/// 程序入口：按第一个参数分派到各个命令，另外负责读出程序里内嵌的资源（种子规则库）。
/// </summary>
static class Program
{
    public static int Main(string[] args)
    {
        string cmd = args.Length > 0 ? args[0] : "";
        if (cmd == "on" || cmd == "off" || cmd == "restore")
        {
            int rc = AdBlock.CliApply(args);
            Console.WriteLine(AdBlock.ReadResultFile());
            return rc;
        }
        if (cmd == "selftest")
        {
            AdBlock.Dir = DirArg(args);
            return AdBlock.SelfTestCli();
        }
        Usage();
        return 2;
    }

    // --dir 后面那个就是数据目录；没给就用空串（EnsureDir 会换成默认目录）
    static string DirArg(string[] args)
    {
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
