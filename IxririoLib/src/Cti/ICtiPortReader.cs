using System;

namespace Ixririo.Lib.Cti
{
	// ポートごとの着信読み取り
	internal interface ICtiPortReader
	{
		// 同じポートの新しいインスタンス
		ICtiPortReader NewInstance();

		// 開いて、バッファーを空にする
		bool OpenAndCheck();

		// PortNameを取得
		String GetPortName();

		// 開けるか試す
		bool TryOpen();

		// 解放する
		void Dispose();
	}
}
