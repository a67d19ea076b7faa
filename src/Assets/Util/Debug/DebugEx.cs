/*
 * Assertion, warning and exception helpers in a Debug class inside the Bellanor namespace. A
 * failed assertion formats its message and asks the crash handler to report it, with the caller's
 * file, line and source text when they can be read. It then throws AssertException whether or not
 * a handler exists. Warnings go to Unity's warning log.
 */
namespace Bellanor
{
	using System.IO;
	using System;
	using UnityEngine;

	public static partial class Debug
	{
        public class AssertException : Exception 
		{
			public AssertException(string message): base(message)
			{
			}
		}

		public static void Assert(bool condition)
		{
			if (!condition)
			{
                DialogAssert("Failed");
            }
		}

		public static void Assert(bool condition, string format, params object[] args)
		{
			if (!condition)
			{
				string msg = string.Format(format, args);
                DialogAssert(msg);
            }
		}

		public static void Assert(string format, params object[] args)
		{
			string msg = string.Format(format, args);
            DialogAssert(msg);
        }

        public static void DialogAssert(string msg)
        {
            if(CrashHandler.instance != null)
            {
                string detailMessage;
                string file;
                string stack;
                int line;
                string code;

                // Depth 3 skips GetAssertStackInformation, DialogAssert and the Assert overload,
                // so when entered through an Assert overload the chosen frame is the code that
                // called Assert.
                if (GetAssertStackInformation(3, out file, out line, out code, out stack))
                {
                    // For example: the message, a blank line, the trimmed source line, then the
                    // file path, a colon and the line number.
                    detailMessage = string.Format("{0}\n\n{1}\n{2}:{3}", msg, code, file, line);
                }
                else
                {
                    detailMessage = msg;
                    // When the source cannot be read, the full current stack is reported instead,
                    // including the frames of these helpers.
                    System.Diagnostics.StackTrace s = new System.Diagnostics.StackTrace(true);
                    stack = s.ToString();
                }

				CrashHandler.instance.AddMessage(detailMessage, stack, LogType.Assert);
            }

            // Thrown even after reporting; CrashHandler skips the exception log that begins with
            // this type's name.
            throw new AssertException(msg);
        }

		public static void Warning(bool condition)
		{
			if (!condition)
			{
				// Logs a fixed text rather than the condition or the caller.
				UnityEngine.Debug.LogWarning ("Bellanor.Debug.Assert");
			}
		}

		public static void Warning(bool condition, string format, params object[] args)
		{
			if (!condition)
			{
				string msg = string.Format(format, args);
				UnityEngine.Debug.LogWarning (msg);
			}
		}

		public static void Warning(string format, params object[] args)
		{
			string msg = string.Format(format, args);
			UnityEngine.Debug.LogWarning (msg);
		}

        public static void Exception()
        {
            throw new Exception();
        }

        public static void Exception(string format, params object[] args)
        {
            string msg = string.Format(format, args);
            throw new Exception(msg);
        }

        public static void Check(bool condition)
        {
            Debug.Assert(condition);
        }

        public static void WriteLine(string format, params object[] args)
        {
            string message = string.Format(format, args);
        }

        static string ReadSourceCode(string fileName, int line)
        {
            try
            {
                // Lines are counted from 1; a missing line or any read error returns null.
                int count = 1;
                using (StreamReader sr = new StreamReader(fileName))
                {
                    string str;
                    while ((str = sr.ReadLine()) != null)
                    {
                        if (count == line)
                        {
                            return str.Trim();
                        }
                        count++;
                    }
                }
            }
            catch (Exception)
            {

            }

            return null;
        }

        static bool GetAssertStackInformation(int depth, out string file, out int line, out string code, out string stack)
        {
            // These defaults are returned when the stack is too shallow: null file, line -1, and
            // empty code and stack.
            file = null;
            line = -1;
            stack = string.Empty;
            code = string.Empty;

            System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace(true);
            System.Diagnostics.StackFrame[] frame = stackTrace.GetFrames();
            if (frame.Length > depth)
            {
                System.Diagnostics.StackFrame sf = frame[depth];
                file = sf.GetFileName();
                line = sf.GetFileLineNumber();

                // Collects the frames from the chosen depth outward, one per line, leaving out the
                // helper frames.
                for (int i = depth; i < frame.Length; i++)
                {
                    stack += string.Format("{0}\n", frame[i].ToString());
                }

                code = ReadSourceCode(file, line);
                // Also false when the source line cannot be read, such as a missing file or a
                // frame without file information.
                return code != null;
            }

            return false;
        }

    }
}
