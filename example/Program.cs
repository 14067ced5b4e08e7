// Stands where a collector would: uploads a status file or deletes monitors through Passive.
using System;
using System.IO;
using UploadStatus;

class Program
{
    static int Main(string[] args)
    {
        string answer;
        // A delete without a software name passes an empty string, which the tests treat as
        // removing every monitor of the ip.
        if (args.Length == 3 && args[0] == "upload")
            answer = new Passive().PassiveInterface(args[1], File.ReadAllText(args[2]));
        else if ((args.Length == 2 || args.Length == 3) && args[0] == "delete")
            answer = new Passive().DeleteStatus(args[1], args.Length == 3 ? args[2] : "");
        else
        {
            Console.Error.WriteLine("usage: Example.exe upload <ip> <status file> | delete <ip> [software name]");
            return 2;
        }
        // The exit code is 0 only for an empty answer, 1 for any other answer, and 2 for bad
        // arguments.
        Console.WriteLine(answer == "" ? "success (empty answer)" : "answer: " + answer);
        return answer == "" ? 0 : 1;
    }
}
