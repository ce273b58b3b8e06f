/*
 * Shared helpers: UI output goes to the console, exceptions are formatted with ToString (type,
 * message and stack trace), and ObjectToBytes returns Methods.StructToBytes output directly.
 */
using System;
using FTIL.Common;

namespace FTIL.OMS.Common
{
    /// <summary>The program's window: the console.</summary>
    public static class UIChannel
    {
        public static void Send(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class OMSException
    {
        public static string Format(Exception ex)
        {
            return ex.ToString();
        }
    }

    public static class GenericMethods
    {
        public static byte[] ObjectToBytes(object message)
        {
            byte[] bytes;
            Methods.StructToBytes(message, out bytes);
            return bytes;
        }
    }
}
