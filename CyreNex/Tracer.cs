/*
 * Appends each message as one line, prefixed with the local time in sortable format, to a UTF-8
 * log beside the executable, and silently ignores write failures.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;

namespace CyreNex
{
	public class Tracer
	{
		/// <summary>
		/// Locking the type serializes callers so concurrent threads never open the log file at
		/// once.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public static void Msg(string msg) {
			try {
				StreamWriter fic=new StreamWriter(Application.ExecutablePath+".log",true,Encoding.UTF8);
				string msg2=String.Format("{0}:{1}",DateTime.Now.ToString("s"),msg);
				fic.WriteLine(msg2);
				fic.Close();
			}
			catch (Exception ) {}
		}
	}
	public delegate object AsyncMethodCaller(object obj);	
}
