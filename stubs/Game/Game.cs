// A plain stand-in for the game itself, not the game: the launcher's PLAY starts it; it only says how it was started.
using System;

static class Game
{
    static void Main(string[] args)
    {
        Console.WriteLine("Game stand-in started with: " + string.Join(" ", args));
    }
}
