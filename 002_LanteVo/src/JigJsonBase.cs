/*
 * Loads a JSON definition file for each derived class at construction. The path is built from a
 * shared base path plus the derived class's directory and name. In release mode, the file text is
 * hashed and Base64-decoded before parsing. The parsed result is kept as a JObject, exposed
 * through LoadJObject. Nested abstract types give request and response entries a common base, and
 * responses are matched against text by a regular expression.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using LanteVo.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LanteVo
{
	/// <summary>
	/// json生成クラスのbaseになるもの
	/// </summary>
	abstract class JigJsonBase
	{
		// 共通のJsonタグ
		protected class Tag
		{
			public const string Call = "call";
			public const string Request = "req";
			public const string Response = "res";

		}

		private string dataPath;
		private string jsonData;
		private JObject jObject;

		/// <summary>
		/// SetLoadDataPath runs before any derived constructor body, so overrides of JsonName and
		/// JsonDir must not depend on fields that the derived constructor assigns.
		/// </summary>
		public JigJsonBase()
		{
			// コンストラクタでjsonの相対テータパス設定
			SetLoadDataPath();
		}

		#region プロパティ

		/// <summary>
		/// Jsonファイル名(拡張子無し)
		/// </summary>
		public abstract string JsonName { get; }

		/// <summary>
		/// Jsonファイル格納ディレクトリ名(二階層以下は出来ない)
		/// </summary>
		protected abstract string JsonDir { get; }

		/// <summary>
		/// 全データを取得する
		/// </summary>
		public JObject LoadJObject => jObject;

		/// <summary>
		/// Jsonファイル名(拡張子付き)
		/// </summary>
		protected string JsonFileName => JsonName + ".json";

		/// <summary>
		/// コマンド生成の継承元の名前が入る
		/// </summary>
		protected string ClsBaseName => "LanteVo." + JsonName + "Command";

		/// <summary>
		/// コマンド生成の継承元の名前が入る
		/// </summary>
		protected string ClsName => "LanteVo.Command." + JsonName + ".";

		protected string AddressPattern => "^[0-9,a-f,A-F]{8}$";

		/// <summary>
		/// jsonのハッシュ値
		/// </summary>
		public byte[] JsonHashData { get; private set; }

		/// <summary>
		/// jsonデータ由来のコマンド情報
		/// </summary>
		public virtual Dictionary<string, Tuple<string, object, object>> CmdList { get; protected set; }

		/// <summary>
		/// json生成のコマンドをインスタンス化する親クラス
		/// </summary>
		public virtual object ClsBaseInstance { get; protected set; }

		/// <summary>
		/// json生成のコマンドをインスタンス化する子クラスデータ
		/// 生成によりnull以外になる
		/// コマンド解析に利用する
		/// </summary>
		public virtual Dictionary<string, object> ClsInstances { get; protected set; }
		#endregion

		#region その他の関数

		protected void SetLoadDataPath()
		{
			try
			{
				// 読み込みパスにファイル名と相対パスをくっつける
				dataPath = System.IO.Path.Combine(JigCommon.SequencePathBase, JsonDir , JsonFileName);

				// In release mode this reader is disposed after reading and replaced by one over
				// the decoded text; otherwise the JsonTextReader below wraps it and closes it on
				// dispose.
				var sr = System.IO.File.OpenText(dataPath);

				// Releaseモードの場合はhash値を生成して、データを複合化する
				if (JigConfigSetting.IsRelease)
				{
					// hash値生成
					string jsonStr = sr.ReadToEnd();
					sr.Dispose();
					// The hash covers the encoded file text exactly as read, not the decoded JSON.
					JsonHashData = System.Text.Encoding.UTF8.GetBytes(jsonStr).ToSHA256ComputeHash();

					string data = jsonStr.Base64Decode(System.Text.Encoding.UTF8);					

					
					// デコード結果を読み込み用ストリームへ再セット
					sr = new System.IO.StreamReader(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(data)));
				}

				using (var reader = new JsonTextReader(sr))
				{
					var serializer = new JsonSerializer();
					var setting = new JsonSerializerSettings
					{
						MissingMemberHandling = MissingMemberHandling.Error,
						CheckAdditionalContent = true,
						DefaultValueHandling = DefaultValueHandling.Populate
					};

					// Reads the stream into a JSON token tree and writes it back as a string, so
					// jsonData holds re-serialized text rather than the raw file contents.
					string jsonResult = JsonConvert.SerializeObject(serializer.Deserialize(reader), setting);

					jsonData = jsonResult;
				}

				// JObjectで読み込む
				jObject = JsonConvert.DeserializeObject<JObject>(jsonData);
			}
			catch (JigCustomException)
			{
				// Custom exceptions pass through unchanged; any other failure, such as a missing
				// file or invalid Base64 or JSON, is wrapped once below.
				throw;
			}
			catch (Exception ex)
			{
				throw new JigCustomException(ex);
			}
		}

		public abstract void Setup();


		#endregion
		#region クラス


		[JsonObject]
		public abstract class BaseResponse
		{

			/// <summary>
			/// request,response共通のID、ユニーク値となる
			/// </summary>
			[JsonProperty("judge")]
			public string Judge { get; set; }

			/// <summary>
			/// jsonファイルのjudge属性の文字列(正規表記)とresの文字列がマッチすればture
			/// </summary>
			/// <param name="responseStr"></param>
			/// <returns></returns>
			public bool IsMatch( string responseStr)
			{
				try
				{
					// Judge is used as an unanchored pattern, so a match anywhere in responseStr
					// counts; a null Judge or a failing regex call surfaces as a
					// JigCustomException.
					if (Judge != null)
						return Regex.IsMatch(responseStr, Judge);
					else
						throw new ArgumentNullException("\"Judge\" is not set value.");
				}
				catch (Exception ex)
				{
					throw new JigCustomException(ex);
				}
			}
		}

		[JsonObject]
		public abstract class BaseRequest
		{		
		}

		#endregion
	}
}
