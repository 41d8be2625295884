// Stand-in for the game client that client.zip carries: the real game can't be had here.
// It only tells the folder it was started in, so a run can see that the installer started it.
using System;

internal static class Program
{
    static void Main()
    {
        Console.WriteLine("Hantera started in " + Environment.CurrentDirectory);
    }
}
