// Stand-in for the tracking server: listens on 127.0.0.1 at the port it is given and prints each
// batch that is POSTed to it.
using System;
using System.IO;
using System.Net;

public static class Program
{
	public static void Main(string[] args)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
		listener.Start();
		Console.WriteLine("Tracking server listening on http://127.0.0.1:" + args[0] + "/");
		while (true)
		{
			HttpListenerContext context = listener.GetContext();
			string body = new StreamReader(context.Request.InputStream).ReadToEnd();
			Console.WriteLine("Batch received (" + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + "):");
			Console.WriteLine(body);
			context.Response.StatusCode = 200;
			context.Response.Close();
		}
	}
}
