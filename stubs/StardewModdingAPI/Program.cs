// Stand-in for the mod loader's program: starts the game (a new save) with every mod in the Mods folder beside it.
using StardewModdingAPI.Framework;
using StardewValley;

namespace StardewModdingAPI
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var loader = new ModLoader(Path.Combine(AppContext.BaseDirectory, "Mods"));
            loader.InstallHooks();
            Game1.CreateNewSave();
            using var game = new Game1();
            loader.Quit = game.Exit;

            // Console commands are read here and run on the game loop; at the end of input the game keeps running.
            new Thread(() =>
            {
                while (Console.In.ReadLine() is string line)
                    loader.EnqueueCommand(line);
            }) { IsBackground = true, Name = "console input" }.Start();

            game.Run();
        }
    }
}
