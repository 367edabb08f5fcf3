// Stand-in for the array's command line cli.exe: runs the array command given as arguments against
// the array stand-in (stubs/InServ/Array.cs), prints its output, or its error text on stderr.
using System;
using InServStandIn;

static class Cli
{
    static int Main(string[] args)
    {
        string output, error;
        int status = InServArray.Run(string.Join(" ", args), out output, out error);
        Console.Out.Write(output);
        Console.Error.Write(error);
        return status;
    }
}
