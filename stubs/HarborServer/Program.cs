// Stand-in for the Harbor server, which is not in this repository: a small working replacement that serves
// what the client's HarborApi calls, from a data folder (see the README).
using Harbor.Server;

if (args.Length < 1)
{
    Console.Error.WriteLine("사용법: HarborServer <데이터 폴더> [https://127.0.0.1:5443]");
    return 1;
}

var app = await HarborServer.StartAsync(args[0], args.Length > 1 ? args[1] : "https://127.0.0.1:5443");
await app.WaitForShutdownAsync();
return 0;
