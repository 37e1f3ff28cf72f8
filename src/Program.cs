namespace GClient;

internal class Program
{
    private static void Main(string[] args)
    {
        // Launch/shortcut contexts may start us in another working directory, where Content/
        // doesn't resolve. Always run from next to the executable.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);

        // Disposing the game on return releases the graphics device and content after Run exits
        // the loop.
        using var game = new Game1();
        game.Run();
    }
}
