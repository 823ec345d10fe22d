// Stand-in for the game client (R2ClientRU.exe) and its options tool (R2OptionRU.exe), which cannot
// be had here. One source is built under both names:
//   dotnet build stubs/game-client (GameClient.csproj gives R2ClientRU.exe; copy it as R2OptionRU.exe)
//   or: mcs -out:R2ClientRU.exe Program.cs
//   mcs -out:R2OptionRU.exe Program.cs
// It writes its arguments and its folder (the current directory) to "<exe name>.started.txt" in
// the working directory. As the client it then keeps running until it is killed, like the game;
// as the options tool it exits.
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

static class Program
{
    static void Main(string[] args)
    {
        string name = Path.GetFileName(Assembly.GetEntryAssembly().Location);
        StringBuilder text = new StringBuilder();
        text.AppendLine("Folder: " + Environment.CurrentDirectory);
        text.AppendLine("Arguments: " + args.Length);
        foreach (string arg in args)
            text.AppendLine(arg);
        File.WriteAllText(Path.Combine(Environment.CurrentDirectory, name + ".started.txt"), text.ToString());
        if (name.Equals("R2ClientRU.exe", StringComparison.OrdinalIgnoreCase))
            Thread.Sleep(Timeout.Infinite);
    }
}
