/*
 * Implements the barcode command interface for a reader that acts as a keyboard (HID). Only
 * ReadOneLine does real work, taking typed input from the single JigForm instance. Connect and
 * Disconnect just log that they do nothing. Write, Read and Scan always fail. Every method
 * rethrows JigCustomException unchanged and wraps any other exception in one, so callers see
 * JigCustomException even for NotSupportedException.
 */
using LanteVo.Common;
using System;
using System.Threading.Tasks;

namespace LanteVo
{
	class BarcodeHidCommand : IBarcodeCommand
	{
		#region 通信

		/// <summary>バーコード通信と通信を開始します</summary>
		public async Task Connect()
		{
			try
			{
				JigLogManager.Instance.SetInfoAsync("HID connection is invalid at connect function.");
				// Task.Delay(0) finishes at once and no connection is opened, so this class does
				// not require Connect before ReadOneLine.
				await Task.Delay(0);
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex) { throw new JigCustomException(ex); }
		}
		/// <summary>バーコードリーダと通信を開始します</summary>
		public async Task Connect(string port)
		{
			try
			{
				JigLogManager.Instance.SetInfoAsync("HID connection is invalid at connect function.");
				await Task.Delay(0);
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex) { throw new JigCustomException(ex); }
		}
		/// <summary>バーコードリーダとの通信を終了します</summary>
		public async Task Disconnect()
		{
			try
			{
				JigLogManager.Instance.SetInfoAsync("HID disconnection is invalid at disconnect function.");
				await Task.Delay(0);
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex) { throw new JigCustomException(ex); }
		}
		/// <summary>HIDコマンド書き込み(HIDでは非対応)</summary>
		public async Task Write(string cmd)
		{
			try
			{
				await Task.Delay(0);
				// The NotSupportedException is caught just below and reaches the caller wrapped in
				// a JigCustomException, not as itself.
				throw new NotSupportedException();
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex) { throw new JigCustomException(ex); }
		}
		/// <summary>HIDコマンド書き込み(HIDでは非対応)</summary>
		public async Task Write(string cmd, string endstr)
		{
			try
			{
				await Task.Delay(0);
				// Both Write overloads fail the same way whatever command or end string is passed.
				throw new NotSupportedException();
			}
			catch (JigCustomException) { throw; }
			catch (Exception ex) { throw new JigCustomException(ex); }
		}

		/// <summary>バーコードを読み取ります(HIDでは非対応)</summary>
		public async Task<string> Read(string okJudge, string ngJudge = null, int nonResTimeoutMs = 1000, int sysTimeoutMs = 5000)
		{
			try
			{
				await Task.Delay(0);
				throw new NotSupportedException();
            }
            catch (JigCustomException) { throw; }
			catch (Exception e) { throw new JigCustomException(e); }
		}
		/// <summary>HIDと通信し、スキャンした文字列を1行で取得</summary>
		public async Task<string> ReadOneLine()
		{
			try
			{
				await Task.Delay(0);
				JigLogManager.Instance.SetDebugAsync("HID Read");

				// HID受信(JigFormのみ読み込み可能)
				return JigForm.Instance.KeyboardInput(false);
			}
			catch (JigCustomException) { throw; }
			catch (Exception e) { throw new JigCustomException(e); }
		}
		/// <summary>バーコードをスキャンし、その文字列を返す(HIDでは非対応)</summary>
		public async Task<string> Scan()
		{
			try
			{
				await Task.Delay(0);
				throw new NotSupportedException();
			}
			catch (JigCustomException) { throw; }
			catch (Exception e) { throw new JigCustomException(e); }
		}

		#endregion 通信
	}
}
