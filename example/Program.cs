using System;
using TransCmd;

// usage: dotnet run --project example [port]; then lines "<port> <type> <data>", an empty line ends
if (args.Length > 0)
{
    CmdServer.CreateInstance(int.Parse(args[0]));
}
CmdServer server = CmdServer.Instance;
server.OnCmdEvent = cmd => Console.WriteLine("received: " + cmd);
server.start();
string line;
// An empty line or the end of input (null) ends the loop.
while (!string.IsNullOrEmpty(line = Console.ReadLine()))
{
    // With a count of 3, spaces inside the data survive: "5000 topmost a b" gives "5000",
    // "topmost" and "a b".
    string[] parts = line.Split(' ', 3);
    server.SendCmdToRemote(int.Parse(parts[0]), Enum.Parse<TransCmdType>(parts[1]), parts.Length > 2 ? parts[2] : "");
}
server.stop();
