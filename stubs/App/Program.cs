// Stand-in for the suite's applications that the application tasks start.
// "DESKTOP <shell ID> <task ID>": talks to the desktop over the message channel (one line a
// message on standard output, "MSG <base64 descriptor XML> <argument>", the answer as one base64
// line on standard input), shows what the Task.Init answer holds, reports its windows, and tells
// the desktop when it closes. "NOCHAIN "op" "pw" ["args"]": shows what it was given, sends nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Xml;

static class Program
{
    static readonly int ProcessId = Process.GetCurrentProcess().Id;

    [STAThread]
    static void Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "DESKTOP")
        {
            RunForDesktop(args[2]);
        }
        else
        {
            Application.Run(Window("NOCHAIN", "Arguments: " + string.Join(" | ", args) + "\nWorking folder: " + Environment.CurrentDirectory));
        }
    }

    static void RunForDesktop(string taskId)
    {
        StringBuilder text = new StringBuilder();
        XmlDocument answer = new XmlDocument();
        answer.LoadXml(Send("Task.Init:" + taskId, "", "i:" + ProcessId));
        foreach (XmlElement param in answer.SelectNodes("//ReturnParam"))
        {
            text.AppendLine(param.GetAttribute("Name") + ": " + param.InnerText);
        }
        text.AppendLine("Working folder: " + Environment.CurrentDirectory);
        Form main = Window("Application - task " + taskId, text.ToString());
        Button modeless = new Button { Text = "Open modeless window", Dock = DockStyle.Bottom };
        modeless.Click += (s, e) =>
        {
            Form window = Window("Modeless window - task " + taskId, "A modeless window of task " + taskId);
            window.Shown += (s2, e2) => Send("Task.ModelessWindow:" + taskId, "<ProcessId>" + ProcessId + "</ProcessId>", "i:" + window.Handle.ToInt32());
            window.Show(main);
        };
        Button close = new Button { Text = "Close", Dock = DockStyle.Bottom };
        close.Click += (s, e) => main.Close();
        main.Controls.Add(modeless);
        main.Controls.Add(close);
        main.Shown += (s, e) =>
        {
            int hwnd = main.Handle.ToInt32();
            Send("Task.WindowCreated:" + taskId, "<WindowTitle>" + main.Text + "</WindowTitle><HWND>" + hwnd + "</HWND>", "i:" + ProcessId);
            Send("Task.MainWindow:" + taskId, "<ProcessId>" + ProcessId + "</ProcessId>", "i:" + hwnd);
        };
        main.FormClosed += (s, e) =>
        {
            Send("Task.Closed:" + taskId, "", "i:" + ProcessId);
            Send("Task.Exit:" + taskId, "", "i:" + ProcessId);
        };
        Application.Run(main);
    }

    static Form Window(string title, string text)
    {
        Form form = new Form { Text = title, Width = 420, Height = 320 };
        form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill });
        return form;
    }

    /// <summary>Sends one message to the desktop and returns its answer.</summary>
    static string Send(string messageId, string content, string argument)
    {
        string xml = "<MessageTypeDescriptor><MessageId>" + messageId + "</MessageId>" + content + "</MessageTypeDescriptor>";
        Console.Out.WriteLine("MSG " + Convert.ToBase64String(Encoding.UTF8.GetBytes(xml)) + " " + argument);
        Console.Out.Flush();
        string line = Console.In.ReadLine();
        return line == null ? string.Empty : Encoding.UTF8.GetString(Convert.FromBase64String(line));
    }
}
