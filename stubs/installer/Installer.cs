// 客户端安装程序的替身（stand-in）：真正的 152MB 安装包在此无法获得。
// 运行时只在临时目录的 drarovan-setup-stub.txt 里写一行，以便看出它被启动了。
using System;
using System.IO;

namespace ZentaTro
{
    static class Installer
    {
        static void Main()
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "drarovan-setup-stub.txt"), "setup stub ran" + Environment.NewLine);
        }
    }
}
