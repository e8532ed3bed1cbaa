using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyteRa.Properties;

namespace CyteRa.Tests
{
    // Runs the program's start in a process of its own, as the tests' Harness.Start asks: the
    // arguments before "--" set settings, the rest go to the program. Under Mono, one process runs
    // the program once: Application.Exit on the form's worker thread leaves the Application unable to
    // run it again. Each message box is printed and dismissed, then the saved user settings.
    public static class HostProgram
    {
        public const string Message = "message";
        public const string Done = "done";

        public static int Main(string[] args)
        {
            int split = Array.IndexOf(args, "--");
            foreach (string setting in args.Take(split))
            {
                string[] parts = setting.Split(new[] { '=' }, 2);
                Settings.Default[parts[0]] = parts[0] == "FirstRun" ? (object)bool.Parse(parts[1]) : parts[1];
            }
            Thread program = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args.Skip(split + 1).ToArray() }));
            program.SetApartmentState(ApartmentState.STA);
            program.Start();
            while (!program.Join(100))
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().ToArray().Where(f => f.GetType().Name == "MessageBoxForm" && f.Tag == null))
                {
                    box.Tag = Message;
                    string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    Console.WriteLine(Message + "\t" + text.Replace("\n", "\\n"));
                    box.BeginInvoke((MethodInvoker)box.Close);
                }
            }
            Settings.Default.Reload();
            foreach (string name in Harness.UserSettings)
                Console.WriteLine(name + "\t" + Settings.Default[name]);
            Console.WriteLine(Done);
            Console.Out.Flush();
            return 0;
        }
    }
}
