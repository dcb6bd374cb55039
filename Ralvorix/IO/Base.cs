/*
 * Static logging hub: WriteLine output reaches the console and the optional dl delegate only while
 * DebugMode is true, whereas InfoLine always reaches the optional il delegate and adds console
 * output only in debug mode.
 */
using System;
using System.Resources;
using System.Text;

namespace Ralvorix.IO
{
    public class Base
    {
        public delegate void DebugLogger(string s);    //delegateType for logger functions.//
        public delegate void InfoLogger(string s);    //delegateType for logger functions.//

        /// <summary>
        /// ResourceManager to determine supported languages and to load error messages.
        /// </summary>
        public static ResourceManager rm = null;

        static public bool DebugMode = false;
        static public StringBuilder s = new StringBuilder(128);
        static public DebugLogger dl = null;
        static public InfoLogger il = null;

        static public void WriteLine(string s)
        {
            if (DebugMode)
            {
                System.Console.WriteLine(s);
                // The delegate runs after the console write and only when one has been assigned;
                // the parameterless WriteLine below never calls it.
                if (dl != null) dl(s);
            }
        }

        static public void WriteLine()
        {
            if (DebugMode)
            {
                System.Console.WriteLine();
            }
        }


        static public void InfoLine(string s)
        {
            if (il != null) il(s);

            if (DebugMode)
            {
                System.Console.WriteLine(s);
            }
        }

    }
}
