// Stand-in for the suite's tsObject.exe: given "<file>" <operator> <password>, it shows the file
// that it was asked to run or print, and its working folder.
using System;
using System.IO;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string file = args.Length > 0 ? args[0] : "(none)";
        string text = "File: " + file + (File.Exists(file) ? "" : " (not found)")
            + "\nAction: " + (Path.GetExtension(file).ToLower() == ".prn" ? "print" : "run")
            + "\nOperator: " + (args.Length > 1 ? args[1] : "")
            + "\nWorking folder: " + Environment.CurrentDirectory;
        Form form = new Form { Text = "tsObject - " + Path.GetFileName(file), Width = 520, Height = 160 };
        form.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill });
        Application.Run(form);
    }
}
