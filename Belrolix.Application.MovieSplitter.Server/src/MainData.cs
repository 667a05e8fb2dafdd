/*
 * Holds the server's settings. An instance carries the list of video file paths, which
 * LoadSettings and SaveSettings move to and from an XML file named by m_initializeFileName in the
 * application's startup folder. Static fields hold process-wide values: the DirectShow frame
 * layout, the image format and encoder used for sent images, the send buffer size and the write
 * timeout. SetImageEncoder keeps SendImageFormat and SendImageCodec paired by looking the codec up
 * through FindEncoder.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing.Imaging;

using DirectShowLib;

namespace Belrolix.Application.MovieSplitter.Server
{
	/// <summary>
	/// アプリケーションの設定
	/// </summary>
	[Serializable]
	public class MainData
	{
		//-----------------------------------------------------
		#region 固定パラメータ
		//-----------------------------------------------------
			
		/// <summary>ポート番号</summary>
		public const int PortNumber = 49253;
			
		/// <summary>フォント設定での文字高さの割合</summary>
		public const int FontHeightRate = 3;

		/// <summary>設定用ファイル名</summary>
		private const string m_initializeFileName = "ms-server.ini";

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		//-----------------------------------------------------
		#region 設定情報
		//-----------------------------------------------------

		/// <summary>動画ファイルのファイルパスリスト</summary>
		public string[] VideoPathList;

		//-----------------------------------------------------
		#region 設定情報(DirectShow)
		//-----------------------------------------------------

		/// <summary>ビットマップのメモリレイアウト</summary>
		public static Guid mediaSubType = MediaSubType.RGB24;

		/// <summary>ビットマップのピクセルフォーマット</summary>
		public static PixelFormat pixcelFormat = PixelFormat.Format24bppRgb;

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		//-----------------------------------------------------
		#region 保存イメージ設定
		//-----------------------------------------------------

		/// <summary>送信用イメージフォーマット</summary>
		public static ImageFormat SendImageFormat;

		/// <summary>送信用イメージコーデック</summary>
		public static ImageCodecInfo SendImageCodec;

		/// <summary>送信用イメージパラメータ</summary>
		public static EncoderParameters SendImageParameters = null;

		/// <summary>送信用イメージフォーマットリスト</summary>
		public static ImageFormat[] SendImageFormatList = new ImageFormat[]
        {
            ImageFormat.Jpeg,
            ImageFormat.Png,
            ImageFormat.Gif,
            ImageFormat.Bmp
        };

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		/// <summary>送信バッファサイズ</summary>
		public static int SendBufferSize = 65536;

		/// <summary>書き込みタイムアウト</summary>
		public static int WriteTimeOut = 600;

		//-----------------------------------------------------
		#endregion
		//-----------------------------------------------------

		/// <summary>
		/// 	ImageFormatで要求される、ImageCodecInfoを検索する
		/// </summary>
		public static ImageCodecInfo FindEncoder(ImageFormat format)
		{
			// Encoders are matched through FormatID, which GDI+ sets to the same GUID as the
			// corresponding ImageFormat.Guid, so comparing GUIDs rather than ImageFormat
			// references finds the codec.
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			foreach (ImageCodecInfo dci in encoders)
			{
				if (dci.FormatID.Equals(format.Guid))
				{
					return dci;
				}
			}
			// IDが見つからなかった
			return null;
		}
		/// <summary>
		/// 送信イメージのエンコードを設定する
		/// </summary>
		public static void SetImageEncoder(ImageFormat format)
		{
			// コーデック情報をオブジェクトに設定
			SendImageCodec = FindEncoder(format);
			// When no installed encoder matches, FindEncoder returns null and SendImageCodec
			// becomes null while SendImageFormat is still updated, so code reading the pair must
			// allow a null codec.
			SendImageFormat = format;
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public MainData()
		{
			// フィールドのデフォルト値を設定する
			VideoPathList = new string[0];
		}

		/// <summary>
		/// インスタンスを読み込む
		/// </summary>
		/// <returns>MainData</returns>
		public static MainData LoadSettings()
		{
			// Combining with StartupPath ties the file to the executable's folder, independent of
			// the current working directory.
			string iniFileName = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, m_initializeFileName);

			if (File.Exists(iniFileName))
			{
				using (FileStream fs = new FileStream(iniFileName, FileMode.Open))
				{
					XmlReaderSettings readerSettings = new XmlReaderSettings();
					// Prohibiting DTDs and clearing the resolver stop the reader from processing a
					// document type declaration or fetching any external resource named in the
					// file.
					readerSettings.DtdProcessing = DtdProcessing.Prohibit;
					readerSettings.XmlResolver = null;
					using (XmlReader reader = XmlReader.Create(fs, readerSettings))
					{
						// XmlSerializer maps only public instance fields and properties, so
						// VideoPathList is the one value read here; the static settings keep their
						// in-process values.
						XmlSerializer XmlSr = new XmlSerializer(typeof(MainData));
						return (MainData)XmlSr.Deserialize(reader);
					}
				}
			}
			else
			{
				// A missing file is reported to the caller as an exception instead of yielding a
				// default instance.
				throw new FileNotFoundException();
			}
		}

		/// <summary>
		/// インスタンスを保存する
		/// </summary>
		public void SaveSettings()
		{
			string iniFileName = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, m_initializeFileName);

			// FileMode.Create truncates an existing file, so a shorter document leaves no trailing
			// bytes from the previous save.
			using (FileStream fs = new FileStream(iniFileName, FileMode.Create))
			{
				XmlSerializer XmlSr = new XmlSerializer(typeof(MainData));
				XmlSr.Serialize(fs, this);
			}
		}
	}
}
