/*
 * Declares a read exception type and a helper whose property returns the name of the method that
 * reads it, taken from the stack frame one level up.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;

namespace zConfig
{
    class exceptNetRead : ApplicationException
    {
        public exceptNetRead(string message) : base(message ?? "") { }

        public exceptNetRead(string message, Exception innerException) : base(message, innerException) { }
    }

class __FUNCTION_
    {
        static public string _ { get { return new StackFrame(1).GetMethod().Name; } }
    }
}
