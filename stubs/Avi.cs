// Stand-in for DirectShow's AVI mux, file writer and AVI source (file reader): they write and read
// RIFF AVI files of uncompressed 24-bit frames (one 'vids' stream, '00db' chunks in 'movi', 'idx1').
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DShowNET.StandIn
{
	/// <summary>
	/// 代役ファイルライター
	/// </summary>
	internal class FileWriter : StandInFilter, IFileSinkFilter
	{
		public readonly string FileName;

		public FileWriter(string fileName)
		{
			FileName = fileName;
		}
	}

	/// <summary>
	/// 代役 AVI マルチプレクサ：グラフの Run から Stop までのフレームを AVI ファイルに書く
	/// </summary>
	internal class AviMux : StandInFilter, IFrameSink
	{
		private const int AVIF_HASINDEX = 0x10, AVIIF_KEYFRAME = 0x10;
		private readonly FileWriter writer;
		private readonly List<int> offsets = new List<int>(), lengths = new List<int>();
		private VideoInfoHeader format;
		private BinaryWriter file;
		private int moviSize;

		public AviMux(FileWriter fileWriter)
		{
			writer = fileWriter;
		}

		public int Connect(VideoInfoHeader format)
		{
			this.format = format;
			return 0;
		}

		public override void Run()
		{
			lock(this){
				if(file != null) return;
				file = new BinaryWriter(new FileStream(writer.FileName, FileMode.Create));
				offsets.Clear();
				lengths.Clear();
				moviSize = 4;
				WriteHeaders(0);
			}
		}

		public void Receive(VideoInfoHeader format, byte[] frame, double time)
		{
			lock(this){
				if(file == null) return;
				offsets.Add(moviSize);
				lengths.Add(frame.Length);
				FourCC("00db");
				file.Write(frame.Length);
				file.Write(frame);
				if((frame.Length & 1) != 0) file.Write((byte)0);
				moviSize += 8 + frame.Length + (frame.Length & 1);
			}
		}

		/// <summary>
		/// 索引を書き，ヘッダの大きさとフレーム数を書き直してファイルを閉じる
		/// </summary>
		public override int Stop()
		{
			lock(this){
				if(file == null) return 0;
				FourCC("idx1");
				file.Write(16 * offsets.Count);
				for(int i = 0; i < offsets.Count; i++){
					FourCC("00db");
					file.Write(AVIIF_KEYFRAME);
					file.Write(offsets[i]);
					file.Write(lengths[i]);
				}
				int riffSize = (int)file.BaseStream.Length - 8;
				file.Seek(0, SeekOrigin.Begin);
				WriteHeaders(riffSize);
				file.Close();
				file = null;
			}
			return 0;
		}

		private void FourCC(string code)
		{
			file.Write(Encoding.ASCII.GetBytes(code));
		}

		private void WriteHeaders(int riffSize)
		{
			BitmapInfoHeader bmi = format.BmiHeader;
			int frames = offsets.Count, scale = (int)format.AvgTimePerFrame, rate = 10000000;
			FourCC("RIFF"); file.Write(riffSize); FourCC("AVI ");
			FourCC("LIST"); file.Write(192); FourCC("hdrl");
			FourCC("avih"); file.Write(56);
			file.Write(scale / 10);									// dwMicroSecPerFrame
			file.Write((int)((long)bmi.ImageSize * rate / scale));	// dwMaxBytesPerSec
			file.Write(0);
			file.Write(AVIF_HASINDEX);
			file.Write(frames);
			file.Write(0);
			file.Write(1);											// dwStreams
			file.Write(bmi.ImageSize);
			file.Write(bmi.Width);
			file.Write(bmi.Height);
			file.Write(new byte[16]);
			FourCC("LIST"); file.Write(116); FourCC("strl");
			FourCC("strh"); file.Write(56);
			FourCC("vids"); FourCC("DIB ");
			file.Write(0); file.Write(0); file.Write(0);			// dwFlags, wPriority, wLanguage, dwInitialFrames
			file.Write(scale);
			file.Write(rate);
			file.Write(0);											// dwStart
			file.Write(frames);
			file.Write(bmi.ImageSize);
			file.Write(-1);											// dwQuality
			file.Write(bmi.ImageSize);
			file.Write((short)0); file.Write((short)0); file.Write((short)bmi.Width); file.Write((short)bmi.Height);
			FourCC("strf"); file.Write(40);
			// Always writes a 24-bit, uncompressed strf, whatever BitCount and Compression the
			// connected format carries; DirectShow's AVI Mux writes the connected media type's own
			// format block.
			file.Write(40); file.Write(bmi.Width); file.Write(bmi.Height); file.Write((short)1); file.Write((short)24);
			file.Write(0); file.Write(bmi.ImageSize); file.Write(new byte[16]);
			FourCC("LIST"); file.Write(moviSize); FourCC("movi");
		}
	}

	/// <summary>
	/// 代役 AVI ソース：非圧縮 24 ビットの AVI ファイルをファイルのフレームレートで送る
	/// </summary>
	internal class AviSource : StandInSource
	{
		private const int VFW_E_INVALID_FILE_FORMAT = unchecked((int)0x8004022F);
		private const int HRESULT_FILE_NOT_FOUND = unchecked((int)0x80070002);
		private readonly string fileName;
		private readonly VideoInfoHeader format = new VideoInfoHeader();
		private readonly List<long> offsets = new List<long>();
		private bool topDown;
		private int videoStream = -1, streams;
		private IFrameSink sink;

		private AviSource(string file)
		{
			fileName = file;
		}

		/// <summary>
		/// ファイルを開く (HRESULT を返す)
		/// </summary>
		public static int Open(string file, out AviSource source)
		{
			source = null;
			if(!File.Exists(file)) return HRESULT_FILE_NOT_FOUND;
			AviSource avi = new AviSource(file);
			try{
				using(BinaryReader reader = new BinaryReader(File.OpenRead(file))){
					if(FourCC(reader) != "RIFF") return VFW_E_INVALID_FILE_FORMAT;
					reader.ReadInt32();
					if(FourCC(reader) != "AVI ") return VFW_E_INVALID_FILE_FORMAT;
					avi.Parse(reader, reader.BaseStream.Length);
				}
			}
			catch(EndOfStreamException){
				return VFW_E_INVALID_FILE_FORMAT;
			}
			BitmapInfoHeader bmi = avi.format.BmiHeader;
			// Files that are not uncompressed 24-bit video fail here with
			// VFW_E_INVALID_FILE_FORMAT; DirectShow's AVI source reads streams of any format and
			// leaves decoding to downstream filters.
			if(avi.videoStream < 0 || bmi.BitCount != 24 || bmi.Compression != 0 || avi.offsets.Count == 0) return VFW_E_INVALID_FILE_FORMAT;
			avi.topDown = bmi.Height < 0;
			avi.format.BmiHeader.Height = Math.Abs(bmi.Height);
			avi.format.BmiHeader.ImageSize = (bmi.Width * 3 + 3) / 4 * 4 * Math.Abs(bmi.Height);
			source = avi;
			return 0;
		}

		private static string FourCC(BinaryReader reader)
		{
			return Encoding.ASCII.GetString(reader.ReadBytes(4));
		}

		/// <summary>
		/// end までのチャンクを読む (LIST の中へも入る)
		/// </summary>
		private void Parse(BinaryReader reader, long end)
		{
			Stream stream = reader.BaseStream;
			while(stream.Position + 8 <= end){
				string id = FourCC(reader);
				long size = reader.ReadUInt32(), next = stream.Position + size + (size & 1);
				if(id == "LIST"){
					FourCC(reader);
					Parse(reader, Math.Min(next, end));
				}
				else if(id == "strh"){
					if(FourCC(reader) == "vids" && videoStream < 0){
						videoStream = streams;
						stream.Seek(16, SeekOrigin.Current);
						int scale = reader.ReadInt32(), rate = reader.ReadInt32();
						format.AvgTimePerFrame = rate > 0 ? 10000000L * scale / rate : 666666;
					}
					streams++;
				}
				else if(id == "strf" && videoStream == streams - 1){
					format.BmiHeader.Size = reader.ReadInt32();
					format.BmiHeader.Width = reader.ReadInt32();
					format.BmiHeader.Height = reader.ReadInt32();
					format.BmiHeader.Planes = reader.ReadInt16();
					format.BmiHeader.BitCount = reader.ReadInt16();
					format.BmiHeader.Compression = reader.ReadInt32();
				}
				else if(size > 0 && (id == videoStream.ToString("00") + "db" || id == videoStream.ToString("00") + "dc")){
					offsets.Add(stream.Position);
				}
				stream.Position = next;
			}
		}

		/// <summary>
		/// 下流 (レンダラー) につなぐ
		/// </summary>
		public int Connect(IFrameSink renderer)
		{
			sink = renderer;
			return sink.Connect(format);
		}

		protected override void Deliver()
		{
			int height = format.BmiHeader.Height, size = format.BmiHeader.ImageSize, stride = size / height;
			using(BinaryReader reader = new BinaryReader(File.OpenRead(fileName))){
				for(int i = 0; i < offsets.Count; i++){
					if(i > 0 && !WaitFrame(format)) return;
					reader.BaseStream.Position = offsets[i];
					byte[] read = new byte[size], frame = read;
					reader.Read(read, 0, size);
					if(topDown){
						frame = new byte[size];
						for(int y = 0; y < height; y++) Buffer.BlockCopy(read, y * stride, frame, (height - 1 - y) * stride, stride);
					}
					sink.Receive(format, frame, i * format.AvgTimePerFrame / 10000000.0);
				}
			}
			Graph.Notify(DsEvCode.Complete);
		}
	}
}
