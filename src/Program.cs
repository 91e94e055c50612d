using System.Threading.Tasks;

/// 用途：命令行入口，将用户传入的参数交给规范化引擎处理。
internal class Program
{
    /// 执行 CAD 规范化命令行流程，返回引擎给出的退出码。
    /// 参数 args 是外部输入数组，原样转交给引擎解析。
    private static async Task<int> Main(string[] args) { return await CadNormalizer.RunAsync(args); }
}
