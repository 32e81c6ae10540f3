using System;
using System.Collections.Generic;

namespace DicoTrans
{
	public class Example
	{
		// dotnet run --project example -- TYPE [html] < input
		public static void Main(string[] args)
		{
			DicoTrans dico =new DicoTrans();
			dico.setServer(new[]{"127.0.0.1"});
			// An unset DICO_KEY sends an empty key.
			dico.setKey(Environment.GetEnvironmentVariable("DICO_KEY") ?? "");
			if(args.Length > 1 && args[1] == "html")
			{
				Console.Write(dico.TransHTML(Console.In.ReadToEnd(), args[0]));
				return;
			}
			List<string> lines =new List<string>();
			string line;
			while((line =Console.ReadLine()) != null)
			{
				lines.Add(line);
			}
			foreach(string result in dico.TransArray(lines.ToArray(), args[0]))
			{
				Console.WriteLine(result);
			}
		}
	}
}
