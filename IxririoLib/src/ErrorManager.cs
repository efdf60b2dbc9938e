/*
 * Two reporting paths. HandleFailure logs the message and shows a warning dialog, and the
 * application keeps running. HandleError logs, shows a stop dialog and terminates the application.
 * The static already flag means only the first HandleError shows a dialog and terminates; later
 * calls only log.
 */
using System;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace Ixririo.Lib
{
	/// <summary>
	/// 普通は発生しないが、発生したら致命的な例外を集める
	/// なるだけ調べる余地がある時は、例外は個別に対処する
	/// 
	/// 例
	/// 
	/// ファイル書き込みエラー
	///  異常な状態なのでプログラムを終了する必要がある
	///  ファイルが開けなかったり書けなかったりするのは、他のアプリが書いていたり、
	///  ディスクが壊れているから
	///  
	/// インストールされているはずのファイルがない
	///  上手く実行すればプログラムを終了せずにリカバリーできるかもしれない
	///  （ファイルをすげ変えずにアプリが動くと良いかも）
	///  
	/// サーバーとの接続処理
	///  すぐに切り替えたり、リトライしたりすれば、（アプリが動かない、データが途絶えるのは重大だが）配信続けられる
	///  
	/// 制御不能な状態
	///  UPSの状態を取得できない、スキャナーの接続が切れる
	///  通信相手（例えば制御不能な機械）の状態が分からないから動かせない
	/// </summary>
	public class ErrorManager
	{

		// すでに終了処理をしている時にtrueになり、次回以降はここでリターン
		private static bool already = false;

		private static readonly ILog logger = LogManager.GetLogger(typeof(ErrorManager));

		// 失敗を処理
		public static void HandleFailure(String message, Exception e)
		{
			// 例外もログ出力
			if (e != null)
				logger.Warn(message, e);
			else
				logger.Warn(message);

			// ダイアログを表示
			message = "失敗しました。\r\n\r\n" + message;
			MessageBoxEx.Show(message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
		}

		// 失敗を処理
		public static void HandleFailure(Exception e)
		{
			// e must not be null, since its Message is read first; the two-argument overload
			// accepts a null exception.
			HandleFailure(e.Message, e);
		}

		// エラーを処理
		public static void HandleError(Exception e)
		{
			HandleError(e.Message, e);
		}

		// エラーを処理
		public static void HandleError(String message, Exception e)
		{
			// 例外もログ出力
			if (e != null)
				logger.Warn(message, e);
			else
				logger.Warn(message);

			// The flag is set before the dialog, so an error raised while the dialog is open is
			// logged but does not start a second shutdown.
			if (already)
				return;
			already = true;

			// ダイアログを表示
			message = "エラーが発生しました。アプリケーションを終了します。\r\n\r\n" + message;
			MessageBoxEx.Show(message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);

			// アプリケーションを終了
			Terminator.INSTANCE.Terminate();
		}

	}
}
