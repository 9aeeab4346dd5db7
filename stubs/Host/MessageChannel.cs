// Stand-in for the shell's process message channel. A program started without shell execute
// writes one message a line to its standard output: "MSG ", the descriptor XML in base64, a space,
// and the argument ("-" for none, "i:<number>", or "s:<base64 text>"). Each message is sent on the
// shell's local board on the shell's UI thread, and the answer goes back as one base64 line on
// the program's standard input.
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Sage.Messaging;
using Sage.UI.AppShell;

namespace Sage.Presentation.Common.ProcessExecution
{
    public static class MessageChannel
    {
        public static void Attach(Process process, IAppShell appshell)
        {
            Thread reader = new Thread(() => Read(process, appshell));
            reader.IsBackground = true;
            reader.Start();
        }

        private static void Read(Process process, IAppShell appshell)
        {
            try
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length != 3 || parts[0] != "MSG")
                    {
                        continue;
                    }
                    string xml = Decode(parts[1]);
                    object argument = DecodeArgument(parts[2]);
                    string answer;
                    try
                    {
                        answer = (string)appshell.Invoke(new Func<string>(() => appshell.LocalMessageBoard.SendMessage(xml, argument)), null);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine("Message failed: " + e.Message, "Error");
                        answer = new ErrorResponse(string.Empty, e.Message).Xml;
                    }
                    process.StandardInput.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(answer ?? string.Empty)));
                    process.StandardInput.Flush();
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Message channel closed: " + e.Message, "Verbose");
            }
        }

        private static string Decode(string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        private static object DecodeArgument(string argument)
        {
            if (argument.StartsWith("i:"))
            {
                return Convert.ToInt32(argument.Substring(2));
            }
            if (argument.StartsWith("s:"))
            {
                return Decode(argument.Substring(2));
            }
            return null;
        }
    }
}
