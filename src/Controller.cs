/*
 * Holds the shared controller instances and appends exception text to error.log in the working
 * directory.
 */
using System;
using System.IO;

namespace QuabeDor
{
    public static class Controller
    {
        public static ThriftController Thrift { get; set; }
        public static WindowsController Windows { get; set; } 

        public static void WriteException(Exception e, bool bFatal) {
            using (StreamWriter w = File.AppendText("error.log"))
            {
                // Fatal entries get a header line before the exception text.
                if (bFatal) {
                    w.WriteLine("The following exception is fatal");
                }
                w.WriteLine(e.ToString());
            }
        }
    }
}
