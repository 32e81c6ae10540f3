using System;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace DicoTrans.Tests
{
	public class DicoTransTests
	{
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
			Assert.Equal("test and cat", Dico().Trans("ﾃｽﾄ and 猫", "ja-en"));
		}

		[Fact]
		public void TransArrayKeepsOrderEmptyTextsAndSeparator()
		{
			string[] result =Dico().TransArray(new[]{"猫", "", "a@$$@b", "テスト"}, "ja-en");
			Assert.Equal(new[]{"cat", "", "a@$$@b", "test"}, result);
		}

		[Fact]
		public void TransHTMLTranslatesTextAndAttributesKeepingMarkup()
		{
			string html =Dico().TransHTML("<img alt=\"猫\"><p title=テスト>It's 猫</p>", "ja-en");
			Assert.Equal("<img alt=\"cat\"><p title=\"test\">It&#39;s cat</p>", html);
		}

		[Fact]
		public void DebugLogsTheTextSent()
		{
			DicoTrans dico =Dico();
			dico.setDebug(true);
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
	}
}
