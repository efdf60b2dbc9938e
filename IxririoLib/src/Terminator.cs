/*
 * Ends the process with exit code 1 through one shared instance.
 */
using System;

namespace Ixririo.Lib
{
	public class Terminator
	{

		public static readonly Terminator INSTANCE = new Terminator();

		// アプリケーションを終了
		public void Terminate()
		{
			Environment.Exit(1);
		}

	}
}
