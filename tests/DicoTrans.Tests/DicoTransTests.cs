using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace DicoTrans.Tests
{
	public class DicoTransTests
	{
		/// <summary>
		/// Start binds the port and returns, serving on a background thread, so every test finds
		/// the server already listening.
		/// </summary>
		static DicoTransTests()
		{
			global::DicoServer.DicoServer.Start();
		}

		private static DicoTrans Dico()
		{
			DicoTrans dico =new DicoTrans();
			dico.setServer(new[]{"127.0.0.1"});
			dico.setKey("test-key");
			return dico;
		}

		[Fact]
		public void TransSendsFullWidthKatakanaAndTranslates()
		{
			// The input is half-width katakana, and the expected "test" needs it translated like
			// the full-width テスト.
			Assert.Equal("test and cat", Dico().Trans("ﾃｽﾄ and 猫", "ja-en"));
		}

		[Fact]
		public void TransArrayKeepsOrderEmptyTextsAndSeparator()
		{
			// Expects one result per input, in input order, with the empty text kept empty and
			// a@$$@b returned untouched.
			string[] result =Dico().TransArray(new[]{"猫", "", "a@$$@b", "テスト"}, "ja-en");
			Assert.Equal(new[]{"cat", "", "a@$$@b", "test"}, result);
		}

		[Fact]
		public void TransHTMLTranslatesTextAndAttributesKeepingMarkup()
		{
			string html =Dico().TransHTML("<img alt=\"猫\"><p title=テスト>It's 猫</p>", "ja-en");
			// The unquoted title value comes back quoted, and the apostrophe comes back as &#39;.
			Assert.Equal("<img alt=\"cat\"><p title=\"test\">It&#39;s cat</p>", html);
		}

		[Fact]
		public void DebugLogsTheTextSent()
		{
			DicoTrans dico =Dico();
			dico.setDebug(true);
			// The Guid makes the text unique, so a log left by an earlier run can't pass the
			// assertion.
			string text ="猫 " + Guid.NewGuid();
			dico.Trans(text, "ja-en");
			Assert.Contains(text, File.ReadAllText("dico.log"));
		}

		[Fact]
		public void TransThrowsWhenNoServerListens()
		{
			DicoTrans dico =new DicoTrans();
			dico.setServer(new[]{"127.0.0.2"});
			Assert.Throws<SocketException>(() => dico.Trans("猫", "ja-en"));
		}

		// a server that answers with reply, then closes before the rest
		[Theory]
		[InlineData("12")]
		[InlineData("100\r\nBZh")]
		public void TransThrowsWhenTheServerClosesTooSoon(string reply)
		{
			// Same port as the DicoServer but another loopback address, so both can listen at
			// once.
			TcpListener listener =new TcpListener(IPAddress.Parse("127.0.0.3"), 8246);
			listener.Start();
			Task.Run(() =>
			{
				using(Socket client =listener.AcceptSocket())
				{
					listener.Stop();
					client.Send(Encoding.ASCII.GetBytes(reply));
					client.Shutdown(SocketShutdown.Send);
					while(client.Receive(new byte[4096]) > 0)
					{
					}
				}
			});
			DicoTrans dico =new DicoTrans();
			dico.setServer(new[]{"127.0.0.3"});
			Task<string> trans =Task.Run(() => dico.Trans("猫", "ja-en"));
			// If Trans hung, Wait would return false after ten seconds without throwing, and the
			// test would fail.
			Assert.Throws<AggregateException>(() => trans.Wait(10000));
		}
	}
}
