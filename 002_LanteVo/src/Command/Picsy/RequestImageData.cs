/*
 * Gets image data for the current image package from PICSY. The request flag chooses the action:
 * "0" extracts an image file under FirmPath plus ImagePackageId, and "1" asks only for a checksum.
 * Both delegate properties return null, so the caller runs the whole exchange through
 * ImageDataRequestAndResponse, which builds the request with RequestImageDataDataSet, writes it
 * and reads the reply. For an image, PicsyCommand saves the reply to a temporary file.
 * ExtractImageData then finds the header tags with regexes, decodes the hex body in chunks into
 * the target file and checks the written size. On failure, the temporary file and any partly
 * written file are deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using LanteVo.Common;
using static LanteVo.Common.JigJsonPicsy;
using static LanteVo.Common.JigStoreCmdResponse;

namespace LanteVo.Command.Picsy
{
	using Common = LanteVo.Common.JigStoreCmdResponse.Common;

	/// <summary>ImageData要求クラス</summary>
	internal class RequestImageData : PicsyBase
	{
		/// <summary>
		/// basePath is read once when the object is built, while the folder check in
		/// ImageDataRequestAndResponse reads the setting again.
		/// </summary>
		private string basePath = Properties.Settings.Default.FirmPath;
		/// <summary>
		/// These flag values are compared with requestData.RequestFlag. Any other flag does nothing
		/// beyond logging the start and end.
		/// </summary>
		private string getImage = "0";
		private string getCheckSum = "1";
		public RequestImageData(PicsyCommand picsy) : base(picsy) { }

		/// <summary>要求データセットデリゲート</summary>
		protected override RequestDataSetDelegate RequestDataSet
		{
			// Null because this class builds, sends and parses its own request in
			// ImageDataRequestAndResponse.
			get { return null; }
		}

		/// <summary>応答データセットデリゲート</summary>
		protected override ResponseDataSetDelegate ResponseDataSet
		{
			get { return null; }
		}

		public async Task ImageDataRequestAndResponse(ImageDataRequestData requestData, JigJsonPicsy.ResponseData responseData)
		{
			string className = GetType().Name;
			string funcName = nameof(ImageDataRequestAndResponse);
			JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " Start");
			try
			{
				// ImagePackageId is required for both flags because it names the folder and is
				// part of the request.
				if (string.IsNullOrEmpty(Common.ImagePackageId.Data))
				{
					JigLogManager.Instance.SetErrorAsync("Data is not set ImagePackageID.");
					throw new System.ArgumentException("Data is not set ImagePackageID.");
				}
				// ファイルをチェック
				if (requestData.RequestFlag == getImage)
				{
					// The path is joined by plain concatenation, so FirmPath must end with its own
					// separator: "C:\\firm\\" + "PKG1" gives "C:\\firm\\PKG1".
					string imagePackageFolderPath = Properties.Settings.Default.FirmPath + Common.ImagePackageId.Data;
					// A missing folder is created so that the file search and the later write have
					// a directory to use.
					if (!Directory.Exists(imagePackageFolderPath))
					{
						JigLogManager.Instance.SetWarnAsync("ImagePackage has not downloaded yet.");
						Directory.CreateDirectory(imagePackageFolderPath);
					}

					// Any file whose name contains DataIndex matches, so index "01" matches both
					// "01" and "x01y". Two or more matches is an error. Exactly one match means
					// the image is already extracted, and PICSY is not asked.
					string[] fileArray = Directory.GetFiles(imagePackageFolderPath, $"*{requestData.DataIndex}*");
					if (fileArray.Length > 1)
					{
						JigLogManager.Instance.SetErrorAsync($"There are one or more image file to set. Data Index Name:{requestData.DataIndex}");
						throw new ArgumentException($"There are one or more image file to set. Data Index Name:{requestData.DataIndex}");
					}
					else if (fileArray.Length == 1)
					{
						// 存在するので展開しない
						JigLogManager.Instance.SetInfoAsync($"Image File Path:{fileArray.First()}");
					}
					else
					{
						// 存在しないので展開する
						// PICSYから書き込みデータを読む
						string readTmpFilePath = string.Empty;
						try
						{
							// ファイルを受信タスクを起動する
							// 要求データセット
							string request = RequestImageDataDataSet(requestData);

							JigLogManager.Instance.SetInfoAsync($"Request xml data : { request }");
							await this.PicsyCommand.DataWriteAsync(request);

							// 一時ファイルに書き込んだのち、テキストを返す
							readTmpFilePath = await this.PicsyCommand.DataReadExportFileAsync(Encoding.GetEncoding("euc-jp"));

							JigLogManager.Instance.SetDebugAsync($"export tmp file path : { readTmpFilePath }");

						}
						catch
						{
							// If the write failed, readTmpFilePath is still empty, and File.Exists
							// returns false for an empty path, so nothing is deleted.
							if (File.Exists(readTmpFilePath))
							{
								File.Delete(readTmpFilePath);
							}
							throw;
						}

						// 読み取ったデータを整形して、イメージパスに書き込む
						string writeImageDataPath = string.Empty;
						try
						{
							// イメージファイルを作成する
							// 展開フォルダパスの作成
							writeImageDataPath = Path.Combine(basePath + Common.ImagePackageId.Data, requestData.DataIndex);
							JigLogManager.Instance.SetInfoAsync($"image file path : { writeImageDataPath }");
							await ExtractImageData(readTmpFilePath, writeImageDataPath);
							// The finally block below still runs after this return and removes the
							// temporary file.
							return;
						}
						catch
						{
							// A partly written image is removed so that the next call finds no
							// match and extracts the image again.
							if (File.Exists(writeImageDataPath))
							{
								File.Delete(writeImageDataPath);
							}
							throw;
						}
						finally
						{
							// The temporary file is deleted whether extraction succeeds or fails.
							if (File.Exists(readTmpFilePath))
							{
								File.Delete(readTmpFilePath);
							}
						}
					}
				}
				// getした後のresponseのみ
				else if (requestData.RequestFlag == getCheckSum)
				{
					// 要求XMLデータを作る
					List<string> res = new List<string>();
					string requestDataSet = RequestImageDataDataSet(requestData);
					JigLogManager.Instance.SetInfoAsync("Request xml data : " + requestDataSet);

					// PICSYに要求を送る
					await this.PicsyCommand.DataWriteAsync(requestDataSet);
					string xml = await this.PicsyCommand.DataReadAsync();

					// 受け取ったデータをパースする
					XmlData xmlData = XmlDataParse(xml);
					// The checksum is checked and logged here but is not stored anywhere.
					ResponseCheckSumDataSet(xmlData);
					res.Add(xmlData.Id.Header.ErrMessage);
					JigLogManager.Instance.SetInfoAsync("<RequestCommand>:" + xmlData.Id.Header.Command + "<ErrCode>:" + xmlData.Id.Header.ErrCode + "<ErrMessage>:" + xmlData.Id.Header.ErrMessage);
				}
			}
			catch (Exception exception)
			{
				JigLogManager.Instance.SetErrorAsync(exception + " / Reading and writing failed.");
				throw new JigCustomException(exception);
			}
			finally
			{
				JigLogManager.Instance.SetInfoAsync(className + "." + funcName + " End");
			}
		}

		#region 要求データセット
		/// <summary>
		/// Builds the request XML from the stored ImagePackageId plus the caller's DataIndex and
		/// RequestFlag.
		/// </summary>
		protected string RequestImageDataDataSet(ImageDataRequestData request)
		{
			try
			{
				RequestData data = new RequestData()
				{
					ImagePackageId = Common.ImagePackageId.Data,
					DataIndex = request.DataIndex,
					RequestFlag = request.RequestFlag
				};

				// Xmlデータ生成
				return CreateXmlData(request.FactoryCodeNumber, data);
			}
			catch (JigCustomException) { throw; }
			catch (Exception exception)
			{
				throw new JigCustomException(exception);
			}
		}

		[JsonObject]
		protected sealed class RequestData : Data
		{
			[JsonProperty("image-package-id")]
			public string ImagePackageId { get; set; }

			[JsonProperty("data-index")]
			public string DataIndex { get; set; }

			[JsonProperty("request-flag")]
			public string RequestFlag { get; set; }
		}
		#endregion

		#region 応答データ判定
		/// <summary>
		/// 応答のチェックサム部分のみのデータを返す関数
		/// </summary>
		protected void ResponseCheckSumDataSet(XmlData xmlData)
		{
			try
			{
				// 応答データに対してエラー判定を実施する
				ReponseDataErrorCheck(
						xmlData.Id.Header.ErrCode,
						xmlData.Id.Header.ErrMessage,
						true);

				string res = JsonConvert.SerializeObject(xmlData.Id.Data);
				if (!string.IsNullOrEmpty(JsonConvert.DeserializeObject<ResponseData>(res).Checksum))
				{
					JigLogManager.Instance.SetInfoAsync("CheckSum:" + JsonConvert.DeserializeObject<ResponseData>(res).Checksum);
				}
				else
				{
					string errMessage = "Response data from PICSY was no checksum data.";
					JigLogManager.Instance.SetErrorAsync(errMessage);
					throw new ArgumentException(errMessage);
				}

				return;
			}
			catch (Exception exception)
			{
				JigLogManager.Instance.SetErrorAsync(exception + " / Can not parse.");
				throw new JigCustomException(exception);
			}
		}

		[JsonObject]
		protected sealed class ResponseData : Data
		{
			[JsonProperty("checksum")]
			public string Checksum { get; set; }
		}
		#endregion

		/// <summary>
		/// イメージデータ展開用モジュール
		/// </summary>
		private async Task ExtractImageData(string sourcePath, string targetPath)
		{
			try
			{
				JigLogManager.Instance.SetInfoAsync($"Extract {sourcePath} -> {targetPath}");
				UInt64 imageDataSize = 0;
				using (StreamReader sr = new StreamReader(sourcePath, Encoding.GetEncoding("euc-jp")))
				{
					// PICSY XMLデータ部の解析
					char[] stReadBuf = new char[1024];
					// Only this first read, at most 1024 characters, is searched for the header
					// tags, so err-code, err-message, image-data-size and image-data must all
					// appear within it.
					int dh = await sr.ReadAsync(stReadBuf, 0, stReadBuf.Length);
					if (dh == 0)
					{
						string message = $"tmp file is empty.";
						JigLogManager.Instance.SetErrorAsync(message);
						throw new System.IO.FileFormatException(message);
					}
					JigLogManager.Instance.SetInfoAsync($"Head read success. Length : {dh}");

					string h = new string(stReadBuf, 0, dh);
					// Without a multiline option the regex dot does not match a newline, so each
					// tag must open and close on the same line.
					Match errcode = Regex.Match(h, @"<err-code>(.*)</err-code>");
					Match errmes = Regex.Match(h, @"<err-message>(.*)</err-message>");
					if (!errcode.Success || !errmes.Success)
					{
						string message = $"Can not found <err-code> or <err-message> tag.";
						JigLogManager.Instance.SetErrorAsync(message);
						throw new System.IO.FileFormatException(message);
					}
					string code = errcode.Groups[1].Value;
					string message1 = errmes.Groups[1].Value;
					ReponseDataErrorCheck(code, message1, true);
					JigLogManager.Instance.SetDebugAsync($"PICSY xml data read success. Code : {code} / Message : {message1}");

					// ImageData要素部の解析
					Match size = Regex.Match(h, @"<image-data-size>(.*)</image-data-size>");
					if (!size.Success)
					{
						string message = $"Can not found <image-data-size> tag.";
						JigLogManager.Instance.SetErrorAsync(message);
						throw new System.IO.FileFormatException(message);
					}
					// A value that is not a number makes UInt64.Parse throw, and the outer catch
					// wraps that exception.
					imageDataSize = UInt64.Parse(size.Groups[1].Value);
					// The body holds two hex characters per byte, so 20000 bytes means 40000
					// characters to read.
					UInt64 imageHexDataSize = imageDataSize * 2;
					// The substring length runs to just past "/head>".
					JigLogManager.Instance.SetDebugAsync("Xml Header : " + h.Substring(0, h.IndexOf("/head") + 6) + "...");
					JigLogManager.Instance.SetDebugAsync($"Xml Tag <image-data-size> : {imageDataSize}");

					string str = "<image-data>";
					// The character position found in the decoded text is used as a byte offset in
					// the file. The two agree only while all text before the tag is single-byte in
					// euc-jp.
					int index = h.IndexOf(str) + str.Length;
					sr.BaseStream.Seek(index, System.IO.SeekOrigin.Begin);
					// Without this, the reader would keep returning the characters it had already
					// buffered from before the seek, instead of reading from the new position.
					sr.DiscardBufferedData();

					// PICSYデータチャンク解析
					using (FileStream fws = new FileStream(targetPath, FileMode.Create))
					{
						// Each full chunk is 16384 hex characters, which is 8192 bytes. For 40000
						// characters that gives 2 full chunks and a remainder of 7232 characters,
						// written as 3616 bytes.
						UInt64 splitSize = 16 * 1024;
						char[] dataReadBuf = new char[splitSize];
						int remSize = (int)(imageHexDataSize % splitSize);

						JigLogManager.Instance.SetInfoAsync(string.Format(
							"Image extract. TotalSize : {0}[byte] / SplitSize : {1}[byte] / SplitNum : {2} / RemainderSize : {3}[byte]",
							imageHexDataSize, splitSize, imageHexDataSize / splitSize, remSize));
						for (int i = 0; i < (UInt32)(imageHexDataSize / splitSize); i++)
						{
							int writedSize = await sr.ReadAsync(dataReadBuf, 0, dataReadBuf.Length);
							string hexDataBuf = new string(dataReadBuf, 0, writedSize);
							// Writes half as many bytes as the characters actually read. ReadAsync
							// can return fewer characters than the buffer holds.
							await fws.WriteAsync(hexDataBuf.HexChange2Byte(), 0, writedSize / 2);
						}

						if (remSize > 0)
						{
							// The buffer is cut to the remainder so that the last read stops at
							// the end of the hex data and does not take in the closing tag.
							dataReadBuf = new char[remSize];
							int writedSize = await sr.ReadAsync(dataReadBuf, 0, dataReadBuf.Length);
							string hexDataBuf = new string(dataReadBuf, 0, writedSize);
							await fws.WriteAsync(hexDataBuf.HexChange2Byte(), 0, writedSize / 2);
						}

						JigLogManager.Instance.SetDebugAsync("Success. Image extract all.");
					}
				}

				// ファイルサイズを確認する
				UInt64 writedfileSize = (UInt64)targetPath.FileSize();
				// The file length is compared with image-data-size in bytes, which catches a body
				// that was cut short or was padded.
				if (writedfileSize != imageDataSize)
				{
					string message = $"File size does not match. Extract FileSize : {writedfileSize} / <image-data-size> : {imageDataSize}";
					JigLogManager.Instance.SetErrorAsync(message);
					throw new FileFormatException(message);
				}
				JigLogManager.Instance.SetDebugAsync("Extract Success.");
			}
			catch (JigCustomException) { throw; }
			catch (Exception exception)
			{
				throw new JigCustomException(exception);
			}
		}
	}
}
