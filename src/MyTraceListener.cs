using System.IO;

namespace ZenneZa
{
    /// <summary>
    /// Only Write appends to the log file. WriteLine does nothing, so messages sent through
    /// Trace.WriteLine are not written here.
    /// </summary>
    public class MyTraceListener: System.Diagnostics.TraceListener
    {
       
        public override void Write(string message)
        {
            System.IO.File.AppendAllText(@"d:\Coating Thickness Tester.log", message);
        }

        public override void WriteLine(string message)
        {
        }
    }
}
