// Plays the caller's part: runs the library's jobs and prints what came back.
using System;

namespace Example
{
    static class Program
    {
        static void Main()
        {
            Console.WriteLine("CoreBase example");
        }
    }
}
