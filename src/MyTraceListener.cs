using System.IO;

namespace ZenneZa
{
    /// <summary>
    /// Write appends to the log file; WriteLine appends the message and a line end, so messages
    /// sent through Trace.WriteLine are written here.
    /// </summary>
    public class MyTraceListener: System.Diagnostics.TraceListener
    {
       
        public override void Write(string message)
        {
            System.IO.File.AppendAllText(@"d:\Coating Thickness Tester.log", message);
        }

        public override void WriteLine(string message)
        {
            Write(message + System.Environment.NewLine);
        }
    }
}
