// Заглушка API портала rusmobile: настоящий сервер здесь недоступен.
// dotnet run --project stubs/PortalStub [-- порт [путь к portal.json]]
using PortalStub;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var data = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppContext.BaseDirectory, "portal.json");
using var server = PortalServer.Start(port, data, Console.Out);
Console.WriteLine($"Заглушка портала: http://127.0.0.1:{port}/, данные {data}");
await Task.Delay(Timeout.Infinite);
