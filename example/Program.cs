// The host program: GK2Host [--root DIR] [--with MOD]... [SCRIPT]
// Without a script file the commands are read from stdin; the plug-in's log and what each
// command prints go to stdout.
using System;
using System.Collections.Generic;
using System.IO;

namespace GK2Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = "run", script = null;
            var with = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root") root = args[++i];
                else if (args[i] == "--with") with.Add(args[++i]);
                else script = args[i];
            }
            // The log reaches stdout once, through what each command returns.
            var stdout = Console.Out;
            Console.SetOut(TextWriter.Null);
            var host = new Host(root, with.ToArray());
            stdout.Write(host.Run(""));
            if (script != null) { stdout.Write(host.Run(File.ReadAllText(script))); return 0; }
            string line;
            while ((line = Console.ReadLine()) != null) { stdout.Write(host.Run(line)); stdout.Flush(); }
            return 0;
        }
    }
}
