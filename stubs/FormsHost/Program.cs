// The phone platform's part for the Bratetor app, as a program:
//   FormsHost [--feed URL] [input ...]
// Without --feed it starts the NewsServer stand-in on 127.0.0.1 (a free port) with its sample articles.
// Each input ("show", "flyout TIPSHEET", "pull", "scroll", "tap 2", "doubletap App Version", "vip", "press Navigate Section",
// "share" (the title bar's button), "pick 1", "back", "link testpage" (an app link))
// is one argument; without any, lines are read from standard input. The screen is printed at the start and after each input.
using FormsHost;
using NewsServer;

var feed = args.SkipWhile(a => a != "--feed").Skip(1).FirstOrDefault();
var inputs = args.Where((a, i) => a != "--feed" && (i == 0 || args[i - 1] != "--feed")).ToList();

using var server = feed == null ? new FeedServer(Path.Combine(AppContext.BaseDirectory, "feed.json")) : null;
if (server != null)
{
    server.Logged += line => Console.WriteLine("feed: " + line);
    Console.WriteLine($"feed server listening {server.Url}/");
}

var phone = new Phone();
phone.Start(feed ?? server!.Url);
foreach (var line in phone.Show())
    Console.WriteLine(line);

foreach (var input in inputs.Count > 0 ? inputs : ReadLines())
{
    Console.WriteLine("> " + input);
    try { phone.Do(input); }
    catch (Exception e) { Console.WriteLine("error: " + (e.InnerException ?? e).Message); }
    foreach (var line in phone.Show())
        Console.WriteLine(line);
}

static IEnumerable<string> ReadLines()
{
    while (Console.ReadLine() is string line)
        if (line.Trim().Length > 0)
            yield return line;
}
