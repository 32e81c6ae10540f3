// A stand-in for the Dico translation server, which can't be had here: it speaks the protocol
// that DicoTrans.Trans speaks on 127.0.0.1:8246 and translates by the small glossary in glossary.txt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;

namespace DicoServer
{
	public class DicoServer
	{
		public static void Main(string[] args)
		{
			Start();
			Console.WriteLine("listening on 127.0.0.1:8246");
			Thread.Sleep(Timeout.Infinite);
		}

		public static void Start()
		{
			string[] glossary =File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "glossary.txt"));
			TcpListener listener =new TcpListener(IPAddress.Loopback, 8246);
			listener.Start();
			Thread thread =new Thread(() =>
			{
				while(true)
				{
					using(TcpClient client =listener.AcceptTcpClient())
					{
						Serve(client.GetStream(), glossary);
					}
				}
			});
			thread.IsBackground =true;
			thread.Start();
		}

		private static void Serve(NetworkStream stream, string[] glossary)
		{
			try
			{
				string key =ReadLine(stream);
				string type =ReadLine(stream);
				byte[] packed =new byte[Convert.ToInt32(ReadLine(stream))];
				stream.ReadExactly(packed);
				stream.ReadExactly(new byte[4]);

				MemoryStream unpacked =new MemoryStream();
				BZip2.Decompress(new MemoryStream(packed), unpacked, false);
				string text =Encoding.UTF8.GetString(unpacked.ToArray());
				Console.WriteLine("key=" + key + " type=" + type + " length=" + text.Length);

				MemoryStream result =new MemoryStream();
				BZip2.Compress(new MemoryStream(Encoding.UTF8.GetBytes(Translate(text, type, glossary))), result, false, 9);
				stream.Write(Encoding.UTF8.GetBytes(result.Length + "\r\n"));
				stream.Write(result.ToArray());
			}
			catch(IOException)
			{
				// the connection ended before a whole request came: no answer
			}
		}

		private static string ReadLine(Stream stream)
		{
			List<byte> line =new List<byte>();
			while(line.Count < 2 || line[line.Count-2] != '\r' || line[line.Count-1] != '\n')
			{
				int b =stream.ReadByte();
				if(b < 0)
				{
					throw new EndOfStreamException();
				}
				line.Add((byte)b);
			}
			return Encoding.UTF8.GetString(line.ToArray(), 0, line.Count-2);
		}

		private static string Translate(string text, string type, string[] glossary)
		{
			Dictionary<string, string> words =new Dictionary<string, string>();
			foreach(string entry in glossary)
			{
				string[] fields =entry.Split('\t');
				if(fields.Length == 3 && fields[0] == type)
				{
					words[fields[1]] =fields[2];
				}
			}
			if(words.Count == 0)
			{
				return text;
			}
			string pattern =string.Join("|", words.Keys.OrderByDescending(word => word.Length).Select(Regex.Escape));
			return Regex.Replace(text, pattern, match => words[match.Value]);
		}
	}
}
