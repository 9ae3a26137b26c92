// Stand-in for the news site's feed server, as a program:
//   NewsServer [--port N] [--data feed.json] [--max-seconds S]
// It prints "listening http://127.0.0.1:PORT/", then one line per request, and ends after S seconds or when stdin closes.
using NewsServer;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var dataPath = Arg("--data") ?? Path.Combine(AppContext.BaseDirectory, "feed.json");
using var server = new FeedServer(dataPath, int.Parse(Arg("--port") ?? "0"));
server.Logged += Console.WriteLine;
Console.WriteLine($"listening {server.Url}/");

var stdinClosed = Task.Run(() => { while (Console.In.ReadLine() != null) { } });
var maxSeconds = Arg("--max-seconds");
await (maxSeconds == null ? stdinClosed : Task.WhenAny(stdinClosed, Task.Delay(TimeSpan.FromSeconds(double.Parse(maxSeconds)))));
