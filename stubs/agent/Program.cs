// Stand-in for the user-side Agent (another program of this product, not in this repository).
// Sends the rules from a JSON file (LORVIRIO_AGENT_RULES, default stubs/agent/rules.json) to the
// service's config pipe at start and whenever the file changes, and prints the block events it
// reads from the service's event pipe.
using System.IO.Pipes;
using System.Text.Json;
using LorviRio.Core.Contracts;

string rulesPath = Environment.GetEnvironmentVariable("LORVIRIO_AGENT_RULES") ?? "stubs/agent/rules.json";
DateTime sent = DateTime.MinValue;
Console.WriteLine($"[agent] rules from {Path.GetFullPath(rulesPath)}");
while (true)
{
    try
    {
        DateTime changed = File.GetLastWriteTimeUtc(rulesPath);
        if (changed != sent)
        {
            var cfg = JsonSerializer.Deserialize<EnforcementConfig>(File.ReadAllText(rulesPath));
            using var pipe = new NamedPipeClientStream(".", "LorviRio.Config", PipeDirection.InOut);
            pipe.Connect(2000);
            using var io = new StreamReader(pipe);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(JsonSerializer.Serialize(cfg));
            Console.WriteLine($"[agent] rules sent: {io.ReadLine()}");
            sent = changed;
        }
        using (var events = new NamedPipeClientStream(".", "LorviRio.Events", PipeDirection.In))
        {
            events.Connect(2000);
            using var reader = new StreamReader(events);
            for (string? line; (line = reader.ReadLine()) != null;) Console.WriteLine($"[agent] event: {line}");
        }
    }
    catch (Exception ex) { Console.WriteLine($"[agent] {ex.GetType().Name}: {ex.Message}"); }
    Thread.Sleep(1000);
}
