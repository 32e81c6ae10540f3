/*
 * Translates plain text, string arrays and HTML through a remote service reached over TCP. Trans
 * turns half-width katakana into full-width ones, BZip2-compresses the UTF-8 text and sends it
 * after a header of key hash, translation type and body length, then reads back a length line and
 * a compressed reply. TransArray joins several strings with a delimiter so that one Trans call
 * covers them all, then splits the reply. TransHTML first runs htmlParse, which swaps each text
 * run and alt/title value for an indexed placeholder and keeps the originals in fvalues, then
 * translates fvalues and writes the results back into the placeholders.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.BZip2;

namespace DicoTrans
{
	/// <summary>
	/// Keeps the server list, key hash and debug flag across calls, plus parse state that every
	/// TransHTML call refills.
	/// </summary>
	public class DicoTrans
	{

		/// <summary>
		/// Sent as the first header line of every request.
		/// </summary>
		private string fkeyhash ="";
		/// <summary>
		/// Trans picks one entry at random per call and parses it with IPAddress.Parse, so each
		/// entry must be a literal IP address for an InterNetwork socket, not a host name.
		/// </summary>
		private string[] fserver ={"203.0.113.2","203.0.113.3"};
		/// <summary>
		/// Matches a run of tags, each optionally followed by whitespace, and then the non-markup
		/// text after them; text with no tag before it cannot match, which is why htmlParse
		/// prepends a dummy tag.
		/// </summary>
		private Regex htmlEx =new Regex("(?<tag>(?:(?:<[^>]+>)[\\s\\r\\n]*)+)(?<text>[^<>]+)",RegexOptions.Singleline);
		/// <summary>
		/// Matches an alt or title attribute whose value is either quoted with ' or " (a quote
		/// preceded by a backslash does not end it) or unquoted up to a space or '&gt;'.
		/// </summary>
		private Regex attrEx =new Regex("(?<attr>alt|title)=(?:(?<quote>['\x22])(?<value>.*?)(?<!\\\\)\\k<quote>|(?<unquotedvalue>[^ >]+))",RegexOptions.IgnoreCase);
		private Regex applyEx =new Regex("#\\$:(?<idx>\\d+):\\$#");
		/// <summary>
		/// The @$$@ delimiter that TransArray uses to join its items.
		/// </summary>
		private Regex splitEx =new Regex("@\\$\\$@");
		/// <summary>
		/// HankakuToZenkakuKatakana applies these pairs in row order; every voiced or semi-voiced
		/// pair comes before its plain base letter, so "ｶﾞ" becomes "ガ" and not "カ" followed by a
		/// stray mark.
		/// </summary>
		private string[,] dictHankakuToZenkakuKatakana = {{"ｦﾞ","ヺ"},
														{"ｦﾞ","ヺ"},
														{"ｦ゙","ヺ"},
														{"ﾜﾞ","ヷ"},
														{"ﾜﾞ","ヷ"},
														{"ﾜ゙","ヷ"},
														{"ｳﾞ","ヴ"},
														{"ｳﾞ","ヴ"},
														{"ｳ゙","ヴ"},
														{"ﾝ","ン"},
														{"ｦ","ヲ"},
														{"ﾜ","ワ"},
														{"ﾛ","ロ"},
														{"ﾚ","レ"},
														{"ﾙ","ル"},
														{"ﾘ","リ"},
														{"ﾗ","ラ"},
														{"ﾖ","ヨ"},
														{"ｮ","ョ"},
														{"ﾕ","ユ"},
														{"ｭ","ュ"},
														{"ﾔ","ヤ"},
														{"ｬ","ャ"},
														{"ﾓ","モ"},
														{"ﾒ","メ"},
														{"ﾑ","ム"},
														{"ﾐ","ミ"},
														{"ﾏ","マ"},
														{"ﾎﾟ","ポ"},
														{"ﾎﾟ","ポ"},
														{"ﾎ゚","ポ"},
														{"ﾎﾞ","ボ"},
														{"ﾎﾞ","ボ"},
														{"ﾎ゙","ボ"},
														{"ﾎ","ホ"},
														{"ﾌﾟ","プ"},
														{"ﾌﾟ","プ"},
														{"ﾌ゚","プ"},
														{"ﾌﾞ","ブ"},
														{"ﾌﾞ","ブ"},
														{"ﾌ゙","ブ"},
														{"ﾌ","フ"},
														{"ﾍﾟ","ペ"},
														{"ﾍﾟ","ペ"},
														{"ﾍ゚","ペ"},
														{"ﾍﾞ","ベ"},
														{"ﾍﾞ","ベ"},
														{"ﾍ゙","ベ"},
														{"ﾍ","ヘ"},
														{"ﾋﾟ","ピ"},
														{"ﾋﾟ","ピ"},
														{"ﾋ゚","ピ"},
														{"ﾋﾞ","ビ"},
														{"ﾋﾞ","ビ"},
														{"ﾋ゙","ビ"},
														{"ﾋ","ヒ"},
														{"ﾊﾟ","パ"},
														{"ﾊﾟ","パ"},
														{"ﾊ゚","パ"},
														{"ﾊﾞ","バ"},
														{"ﾊﾞ","バ"},
														{"ﾊ゙","バ"},
														{"ﾊ","ハ"},
														{"ﾉ","ノ"},
														{"ﾈ","ネ"},
														{"ﾇ","ヌ"},
														{"ﾆ","ニ"},
														{"ﾅ","ナ"},
														{"ﾄﾞ","ド"},
														{"ﾄﾞ","ド"},
														{"ﾄ゙","ド"},
														{"ﾄ","ト"},
														{"ﾃﾞ","デ"},
														{"ﾃﾞ","デ"},
														{"ﾃ゙","デ"},
														{"ﾃ","テ"},
														{"ﾂﾞ","ヅ"},
														{"ﾂﾞ","ヅ"},
														{"ﾂ゙","ヅ"},
														{"ﾂ","ツ"},
														{"ｯ","ッ"},
														{"ﾁﾞ","ヂ"},
														{"ﾁﾞ","ヂ"},
														{"ﾁ゙","ヂ"},
														{"ﾁ","チ"},
														{"ﾀﾞ","ダ"},
														{"ﾀﾞ","ダ"},
														{"ﾀ゙","ダ"},
														{"ﾀ","タ"},
														{"ｿﾞ","ゾ"},
														{"ｿﾞ","ゾ"},
														{"ｿ゙","ゾ"},
														{"ｿ","ソ"},
														{"ｾﾞ","ゼ"},
														{"ｾﾞ","ゼ"},
														{"ｾ゙","ゼ"},
														{"ｾ","セ"},
														{"ｽﾞ","ズ"},
														{"ｽﾞ","ズ"},
														{"ｽ゙","ズ"},
														{"ｽ","ス"},
														{"ｼﾞ","ジ"},
														{"ｼﾞ","ジ"},
														{"ｼ゙","ジ"},
														{"ｼ","シ"},
														{"ｻﾞ","ザ"},
														{"ｻﾞ","ザ"},
														{"ｻ゙","ザ"},
														{"ｻ","サ"},
														{"ｺﾞ","ゴ"},
														{"ｺﾞ","ゴ"},
														{"ｺ゙","ゴ"},
														{"ｺ","コ"},
														{"ｹﾞ","ゲ"},
														{"ｹﾞ","ゲ"},
														{"ｹ゙","ゲ"},
														{"ｹ","ケ"},
														{"ｸﾞ","グ"},
														{"ｸﾞ","グ"},
														{"ｸ゙","グ"},
														{"ｸ","ク"},
														{"ｷﾞ","ギ"},
														{"ｷﾞ","ギ"},
														{"ｷ゙","ギ"},
														{"ｷ","キ"},
														{"ｶﾞ","ガ"},
														{"ｶﾞ","ガ"},
														{"ｶ゙","ガ"},
														{"ｶ","カ"},
														{"ｫ","ォ"},
														{"ｵ","オ"},
														{"ｪ","ェ"},
														{"ｴ","エ"},
														{"ｩ","ゥ"},
														{"ｳ","ウ"},
														{"ｨ","ィ"},
														{"ｲ","イ"},
														{"ｧ","ァ"},
														{"ｱ","ア"}};
		/// <summary>
		/// When true, Trans and TransHTML append their input, and Trans any caught out-of-memory
		/// message, to dico.log in the working directory.
		/// </summary>
		private bool debug =false;

		/// <summary>
		/// Extracted strings, indexed by the number in each placeholder, which TransHTML later
		/// swaps for their translations.
		/// </summary>
		public List<string> fvalues =new List<string>();
		public int fi =0;
		/// <summary>
		/// Parsed HTML with placeholders, still led by the seven-character "&lt;blank&gt;" prefix
		/// until htmlApplyResult strips it.
		/// </summary>
		public string fhtml;

		public void setDebug(bool debugFlag=false)
		{
			debug =debugFlag;
		}

		public void setKey(string keyHash)
		{
			fkeyhash =keyHash;
		}

		public void setServer(string[] servers)
		{
			fserver =servers;
		}

		private string HankakuToZenkakuKatakana(string text)
		{
			string tempText=text;
			// Each row is applied to the whole string before the next row, so row order decides
			// which form wins.
			for(int i=0; i < dictHankakuToZenkakuKatakana.GetLength(0); i++)
			{
				tempText =tempText.Replace(dictHankakuToZenkakuKatakana[i,0], dictHankakuToZenkakuKatakana[i,1]);
			}
			return tempText;
		}

		public string Trans(string transText, string transType)
		{

			Random rnd =new Random();
			// The upper bound is exclusive, so any index from 0 to Length-1 can be chosen.
			int serverNo =rnd.Next(0,fserver.Length);
			IPAddress serverIP =IPAddress.Parse(fserver[serverNo]);
			IPEndPoint serverEnd =new IPEndPoint(serverIP, 8246);
			Socket sock =new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			if(debug)
			{
				File.AppendAllText("dico.log", ":: Trans ::\r\n"+transText+"\r\n:: /Trans ::\r\n\r\n", Encoding.UTF8);
			}
			sock.Connect(serverEnd);
			if(!sock.Connected)
			{
				throw new Exception("connect failed");
			}

			String resultStr;
			try
			{
				// Taking the UTF-16 bytes and converting them to UTF-8 gives the UTF-8 bytes of
				// the normalised text.
				byte[] trans =Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(this.HankakuToZenkakuKatakana(transText)));
				MemoryStream msout =new MemoryStream();
				BZip2OutputStream bout =new BZip2OutputStream(msout, 9);
				bout.Write(trans, 0, trans.Length);
				bout.Close();
				byte[] bBody =msout.ToArray();
				// The header holds three CRLF-ended lines: key hash, translation type and the
				// compressed body's length in bytes.
				byte[] bHeader = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, Encoding.Unicode.GetBytes(fkeyhash + "\r\n" + transType + "\r\n" + Convert.ToString(bBody.Length) + "\r\n"));
				// The terminator is encoded as UTF-16, so it goes out as four bytes.
				byte[] bTerm =Encoding.Unicode.GetBytes("\r\n");
				sock.Send(bHeader);
				sock.Send(bBody);
				sock.Send(bTerm);

				// The length line is read one byte at a time so that no byte past the line end is
				// consumed.
				byte[] tmpResult =new byte[0x1];
				String tmpString="";
				while(true)
				{
					if(sock.Receive(tmpResult) == 0)
					{
						throw new Exception("connection closed");
					}
					// On the first CR or LF the next byte is read and dropped, which expects the
					// second byte of a CRLF pair; the digits read so far form the length.
					if( (tmpResult[0] == 0x0d) || (tmpResult[0] == 0x0a) )
					{
						sock.Receive(tmpResult);
						break;
					}
					else
					{
						tmpString =tmpString+Convert.ToChar(tmpResult[0]);
					}
				}
				// A reply line "152\r\n" gives 152; a non-numeric line makes Convert.ToInt32
				// throw, and only out-of-memory errors are caught below.
				int result_len =Convert.ToInt32(tmpString);

				byte[] buf =new byte[4096];
				int tmp;
				// Each receive is counted against the length; if 152 bytes are expected and 100
				// arrive, 52 remain and the loop reads until the count reaches zero or below.
				tmp =sock.Receive(buf);
				result_len -=tmp;
				MemoryStream msin =new MemoryStream();
				msin.Write(buf, 0, tmp);
				while(result_len > 0)
				{
					tmp =sock.Receive(buf);
					if(tmp == 0)
					{
						throw new Exception("connection closed");
					}
					result_len -=tmp;
					msin.Write(buf, 0, tmp);
				}

				// Rewinds so the decompressor reads the compressed reply from its start.
				msin.Position =0;
				BZip2InputStream bin =new BZip2InputStream(msin);
				MemoryStream msout2 =new MemoryStream();
				tmp =bin.Read(buf,0,buf.Length);
				msout2.Write(buf, 0, tmp);
				while((tmp=bin.Read(buf,0,buf.Length)) > 0)
				{
					msout2.Write(buf, 0, tmp);
				}
				bin.Close();
				msin.Close();

				byte[] result =Encoding.Convert(Encoding.UTF8, Encoding.Unicode, msout2.ToArray());

				resultStr =Encoding.Unicode.GetString(result);
			}
			catch(OutOfMemoryException exception)
			{
				if(debug)
				{
					File.AppendAllText("dico.log", ":: OutOfMemoryException ::\r\n" + transText + "\r\n" + exception.Message + "\r\n:: /OutOfMemoryException ::\r\n\r\n", Encoding.UTF8);
				}
				// Only out-of-memory failures fall back to returning the input unchanged; socket
				// and format errors reach the caller.
				resultStr =transText;
			}
			finally
			{
				// Runs whether the exchange succeeded or threw.
				sock.Close();
			}

			return resultStr;
		}

		public string[] TransArray(string[] transTexts, string transType)
		{
			int i =0;
			// Items that already contain the delimiter are rewritten so that the split below does
			// not break them apart.
			for(i=0; i < transTexts.Length; i++)
			{
				transTexts[i] =transTexts[i].Replace("@$$@", "@$#@");
			}

			// All items go in one round trip; the array gets one element per delimiter-separated
			// segment of the reply, so its length matches the input only if every delimiter comes
			// back.
			string[] ret =splitEx.Split(
				this.Trans(string.Join("@$$@", transTexts), transType)
				);

			for(i=0; i < ret.Length; i++)
			{
// 逆エスケープ
				ret[i] =ret[i].Replace("@$#@", "@$$@");
			}

			return ret;
		}

		public string TransHTML(string html, string transType)
		{
			if(debug)
			{
				File.AppendAllText("dico.log", ":: TransHTML ::\r\n"+html+"\r\n:: /TransHTML ::\r\n\r\n", Encoding.UTF8);
			}
			// The translations replace fvalues in the same order, so each placeholder index still
			// points at its own string.
			htmlParse(html);
			string[] result =TransArray(fvalues.ToArray(),transType);
			fvalues =new List<string>(result);
			return htmlApplyResult();
		}

		private void htmlParse(string html)
		{
			fvalues.Clear();
			fi =0;
			// The "<blank>" prefix gives leading text a tag to match after.
			fhtml =htmlEx.Replace("<blank>"+html,htmlParseCallback);
		}

		private string htmlParseCallback(Match match)
		{
			// With input "Hi <b>Yo</b>", the matches are "<blank>Hi " and "<b>Yo", which give
			// indices 0 and 1; "</b>" has no text after it and stays. The whole match is replaced,
			// so whitespace around the text is dropped.
			string text =match.Groups["text"].Value.Trim();
			if(text == "")
			{
				// Whitespace-only text is kept as it is; only alt/title values inside the match
				// are extracted.
				return attrEx.Replace(match.Value , htmlParseAttrCallback);
			}
			// The text takes its index before attrEx runs on the tags, so a tag's attributes get
			// higher numbers than the text after it; applying looks up by number, so this order
			// does no harm.
			int i =fi;
			fi++;
			fvalues.Add(text);
			return attrEx.Replace(match.Groups["tag"].Value , htmlParseAttrCallback)+"#$:"+i.ToString()+":$#";
		}

		private string htmlParseAttrCallback(Match match)
		{
			string value ="";
			int i;
			//quote
			if(match.Groups["quote"].Value.Trim() !="")
			{
				// In the quoted case the placeholder keeps the original quote character.
				value =match.Groups["value"].Value.Trim();
				if(value == "")
				{
					return match.Value;
				}
				i =fi;
				fi++;
				fvalues.Add(value);
				return match.Groups["attr"]+"="+match.Groups["quote"].Value+"#$:"+i.ToString()+":$#"+match.Groups["quote"].Value;
			}
			//unquoted
			value =match.Groups["unquotedvalue"].Value.Trim();
			// Unquoted values get double quotes: title=Hi becomes title="#$:3:$#" when fi is 3.
			if(value == "")
			{
				return match.Value;
			}
			i =fi;
			fi++;
			fvalues.Add(value);
			return match.Groups["attr"]+"=\x22#$:"+i.ToString()+":$#\x22";
		}

		private void htmlApply()
		{
			fhtml =applyEx.Replace(fhtml, htmlApplyCallback);
		}
		private string htmlApplyCallback(Match match)
		{
			string idx =match.Groups["idx"].Value;
			if(idx=="")
			{
				return "";
			}
			// Translations are escaped for < > " and ' because they land both in element text and
			// inside quoted attribute values.
			return htmlEscapeMarkup(fvalues[Convert.ToInt32(idx)]);
		}

		private static string htmlEscapeMarkup(string text)
		{
			return text.Replace("<", "&lt;").Replace(">", "&gt;").Replace("\x22", "&quot;").Replace("'", "&#39;");
		}

		private string htmlApplyResult()
		{
			htmlApply();
			// Drops the seven characters of "<blank>", which stay at the front because the first
			// match keeps its tag group.
			return fhtml.Substring(7,fhtml.Length-7);
		}
	}
}
