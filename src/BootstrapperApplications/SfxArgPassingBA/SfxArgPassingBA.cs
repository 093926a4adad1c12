using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(SfxArgPassingBA.SfxArgPassingBA))]

namespace SfxArgPassingBA
{
    public class SfxArgPassingBA: BootstrapperApplication
    {
        private static int CharLimitforAll = 32000;
        private static int LimitPerArgument = 4000;

        /// <summary>
        /// A prefix to drop and how many following tokens go with it.
        /// </summary>
        private struct WixArgFilter
        {
            public string str;
            public int followingArgs;
            public WixArgFilter(string initStr, int initArgs) { str = initStr; followingArgs = initArgs; }
        };
        
        private WixArgFilter[] filteredArgs = new WixArgFilter[]
        {
            new WixArgFilter("-burn", 0),
            new WixArgFilter("BurnPipe", 2)
        };

        protected override void Run()
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                string[] args = GetArgArray();
                bool keepArg = true;
                string arg;

                for (int i = 0; i < args.Length; ++i)
                {
                    Log("Input parameter: " + args[i]);
                }

                // Starts at 1 so the first token, the executable path from
                // Environment.CommandLine, is never passed on.
                for (int i = 1; i < args.Length; i++)
                {
                    // Over-long arguments are left out rather than ending the run.
                    if (args[i].Length > LimitPerArgument)
                    {
                        Log($"{args[i]} Error: Characters per argument exceeded. Input ignored");
                        continue;
                    }
                    keepArg = true;
                    for (int j = 0; j < filteredArgs.Length; j++)
                    {

                        if (args[i].StartsWith(filteredArgs[j].str))
                        {
                            Log($"Filtering out argument{args[i]} and the {filteredArgs[j].followingArgs} args which follow");
                            // Skips the matched argument plus the given number of tokens after it,
                            // so "BurnPipe" with 2 drops three tokens in all. Matching is by
                            // prefix, so any argument starting with "-burn" is dropped too.
                            i += filteredArgs[j].followingArgs;
                            keepArg = false;

                        }
                    }
                    if (keepArg)
                    {
                        // Each kept argument gets a trailing space, so "a b" yields "a b " with
                        // quotes kept as typed.
                        stringBuilder.Append($"{args[i]} ");
                    }
                }

                arg = stringBuilder.ToString();
                // When over the limit the variable is left unset, but detection still runs.
                if (arg.Length > CharLimitforAll)
                {
                    Log("Error: Character limit exceeded");
                }
                else
                {
                    Log($"Modified command line arguments: {arg}");
                    Engine.StringVariables["CommandLineArgs"] = arg;
                }

                Engine.Detect();
            }
            catch (Exception e)
            {
                Log($"Exception occured: {e.Message}");
                Log(e.StackTrace);

                // Exits with code 1 without calling Detect, so no plan or apply follows.
                Engine.Quit(1);
            }
        }

        protected override void OnDetectComplete(DetectCompleteEventArgs args)
        {
            Log($"Callback: OnDetectComplete");
            Log($"    Status: {args.Status}");

            // Always plans an install, whatever the detect status.
            Engine.Plan(LaunchAction.Install);
        }

        protected override void OnPlanPackageBegin(PlanPackageBeginEventArgs args)
        {
            Log($"Callback: OnPlanPackageBegin");
            Log($"    PackageId: {args.PackageId}");
            Log($"    Result:    {args.Result}");
            Log($"    State:     {args.State}");

            // Override the requested state to Present.
            args.State = RequestState.Present;
        }

        protected override void OnPlanComplete(PlanCompleteEventArgs args)
        {
            Log($"Callback: OnPlanComplete");
            Log($"    Status: {args.Status}");

            // IntPtr.Zero passes no parent window handle.
            Engine.Apply(IntPtr.Zero);
        }

        protected override void OnApplyComplete(ApplyCompleteEventArgs args)
        {
            Log($"Callback: OnApplyComplete");
            Log($"    Restart: {args.Restart}");
            Log($"    Result:  {args.Result}");
            Log($"    Status:  {args.Status}");

            // The bundle's exit code is the apply status.
            Engine.Quit(args.Status);
        }

        /// <summary>
        /// Helper to designate messages from the bootstrapper application.
        /// </summary>
        /// <param name="message">The message to log.</param>
        private void Log(string message)
        {
            message = message ?? "<null>";

            // Designate message as being from the bootstrapper application.
            message = " ** BA Log ** " + message;

            Engine.Log(LogLevel.Standard, message);
        }
        /// <summary>
        /// Helper text to normalize and split the command line into an array of arguments as used by Main()
        /// </summary>
        protected string[] GetArgArray()
        {
            Queue<string> argsQueue = new Queue<string>();
            string[] args = null;

            bool inQuote = false;
            bool hasToken = false;
            int tokenStart = 0;
            int pos;

            var commandLineArgs = Environment.CommandLine;
            // Fails before parsing, so nothing is logged or split.
            if (commandLineArgs.Length > CharLimitforAll)
            {
                throw new Exception("Command line too long");
            }
            Log($"Command line: {commandLineArgs}");

            // The built in commandline and args[] array via the CLR do not leave quotes intact.
            // That is problematic when re-running wix install and trying to preserve
            // quoted arguments, so we need to fetch the args ourselves for use later.
            for (pos = 0; pos < commandLineArgs.Length; pos++)
            {
                // Whitespace inside quotes stays in the token. For example, setup.exe "a b" c
                // gives setup.exe, "a b" and c, with the quotes kept.
                if (inQuote == false && Char.IsWhiteSpace(commandLineArgs[pos]))
                {
                    // If we were in the middle of a token, we reached the end. Add it to the token queue.
                    if (hasToken == true)
                    {
                        // Checked only for tokens ended by whitespace.
                        if ((pos - tokenStart) > LimitPerArgument)
                        {
                            throw new Exception("Command parameter too long");
                        }
                        argsQueue.Enqueue(commandLineArgs.Substring(tokenStart, pos - tokenStart));
                        hasToken = false;

                    }
                    // We are not in the middle of a token, so skip the current pos by not doing anything.
                    tokenStart = pos; // We will use tokenStart for recording where a token starts.
                }
                else if (!Char.IsWhiteSpace(commandLineArgs[pos]))
                {
                    // If we were not in a token, then we are starting 1.
                    if (hasToken == false)
                    {
                        tokenStart = pos;
                    }

                    if (commandLineArgs[pos] == '\"') // Single quote is in C# only a char quote.
                    {
                        inQuote = !inQuote;
                    }

                    // With or without quotes we have a token.
                    hasToken = true;
                }
            }

            // If we do have more left then add them.
            if (hasToken)
            {
                // After the loop pos equals the length, so the last token runs to the end,
                // including an unclosed quote.
                argsQueue.Enqueue(commandLineArgs.Substring(tokenStart, pos - tokenStart));
            }

            // Turn the string queue into the string[] we need.
            if (argsQueue.Count > 0)
            {
                args = new string[argsQueue.Count];
            }

            int i = 0;
            while (argsQueue.Count > 0)
            {
                args[i] = argsQueue.Dequeue();
                i++;
            }
            // Null when the command line has no tokens.
            return args;
        }
    }
}
