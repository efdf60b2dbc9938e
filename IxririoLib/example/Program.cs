/*
 * Opens the caller-ID port named by the first argument, using the type number from the second. It
 * prints each incoming number with its validity and each port closure, then closes all ports when
 * Enter is pressed.
 */
using System;
using Ixririo.Lib;
using Ixririo.Lib.Cti;

namespace Example
{
	// 着信表示の例 : Example.exe ポート名 タイプ（0 USB, 1 ND3, 10 CMOS）
	class Program
	{

		static void Main(String[] args)
		{
			var portName = args[0];
			var cti = new Cti();
			cti.called += (port, number) => Console.WriteLine("called : " + port + " " + number + " valid=" + Cti.IsValidNumber(number));
			cti.closed += port => Console.WriteLine("closed : " + port);

			// 開けなかったら、警告ダイアログを出して終わる
			if (!cti.Open(portName, int.Parse(args[1]))) {
				ErrorManager.HandleFailure("ポートを開けません : " + portName, null);
				return;
			}

			Console.WriteLine("Enterで終了");
			Console.ReadLine();
			cti.CloseAll();
		}

	}
}
