// The example host: starts the stand-in game on a data folder (first argument, default run/) with the built
// TerraTag mod, then reads one command a line from standard input (see README). End of input is `quit`.
using Vintagestory.Standin;

var session = new GameSession(args.Length > 0 ? args[0] : "run", Path.Combine(AppContext.BaseDirectory, "TerraTag.dll"), Console.Out);
string line;
while (!session.Stopped && (line = Console.ReadLine()) != null)
{
    session.Execute(line);
}
session.Stop();
