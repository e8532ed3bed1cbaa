using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyteRa.Properties;

namespace CyteRa.Tests
{
    // Runs the program's start in a process of its own, as Harness.Start asks: the arguments before
    // "--" set settings, the rest go to the program. Under Mono, a process runs the program once:
    // after Application.Exit on the form's worker thread, Application.Run does not run again. Each
    // message box is printed, then dismissed.
    public static class HostProgram
    {
        public const string Message = "message: ";

        [STAThread]
        public static void Main(string[] args)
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
                    Console.WriteLine(Message + text.Replace("\n", "\\n"));
                    box.BeginInvoke((MethodInvoker)box.Close);
                }
            }
        }
    }
}
