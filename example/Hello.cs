/*
 * Prints a greeting from Greeter to the console for the first command-line argument, or for
 * "world" when none is given.
 */
using System;

public class Greeter
{
    public string Greet(string name) => "Hello, " + name + "!";
}

public class Unused
{
    public void NeverCalled() => Console.WriteLine("never");
}

public static class Program
{
    public static void Main(string[] args) => Console.WriteLine(new Greeter().Greet(args.Length > 0 ? args[0] : "world"));
}
