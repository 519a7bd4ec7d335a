/*
 * Entry point that reads the first four arguments as project secret, version, platform and
 * command, and forwards the rest to V1Api.Execute. It prints usage text when fewer than four
 * arguments arrive or the command is unknown.
 */
using System;
using System.Linq;
using TordaLin.Win32.Api;

namespace TordaLin.Win32
{
    class Program
    {
        static String[] legalCommands = new String[] {"StartNewSession", "AddEvent"};

        static void Main(string[] args)
        {
            try
            {
                if (args.Length >= 4)
                {
                    String projectSecret = args[0];
                    String version = args[1];
                    String platform = args[2];
                    // Gets the canonical spelling from legalCommands, or null when nothing
                    // matches, and null selects the usage message below.
                    String command = getCommandByName(args[3]);
                    String [] remainingArgs = new String[args.Length - 4];
                    // Everything after the command is forwarded, so six arguments give
                    // remainingArgs of length 2.
                    Array.Copy(args, 4, remainingArgs, 0, args.Length - 4);

                    if (command != null)
                    {
                        new V1Api(projectSecret, version, platform).Execute(command, remainingArgs);
                    }
                    else
                    {
                        Console.WriteLine("Format: <secret> <version> <platform> <command>. Valid commands are: " + String.Join(", ", legalCommands));
                    }
                }
                else
                {
                    Console.WriteLine("Please issue one of the following commands: " + String.Join(", ", legalCommands));
                }
            }
            finally
            {

            }
        }

        private static string getCommandByName(string commandName)
        {
            foreach (String legalCommand in legalCommands) {
                // Both sides are upper-cased, so "addevent" resolves to "AddEvent".
                if (legalCommand.ToUpper() == commandName.ToUpper())
                {
                    return legalCommand;
                }
            }
            return null;
        }
    }
}
