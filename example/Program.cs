/*
 * The host's part: serves the add-on's admin page from the site that holds this program's bin folder
 * (the view under Views/admin, the data under App_Data) on http://127.0.0.1:PORT/, where PORT is the
 * first argument or 8080.
 */
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;

namespace Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
			var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetDirectoryName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)));
			host.Run(port);
		}
	}

	/// <summary>
	/// Lives in the ASP.NET application's domain: starts the CMS initialization, then hands each
	/// request that HttpListener takes to HttpRuntime.
	/// </summary>
	public class Host : MarshalByRefObject
	{
		public void Run(int port)
		{
			new InitializationEngine().Initialize();
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:" + port + "/Views/admin/ConfigurationManagerPlugin.aspx");
			while (true)
			{
				HttpRuntime.ProcessRequest(new ListenerWorkerRequest(listener.GetContext()));
			}
		}
	}

	/// <summary>
	/// Carries the method, path, query, headers and body of a listener request, and the status,
	/// headers and body of the response.
	/// </summary>
	public class ListenerWorkerRequest : SimpleWorkerRequest
	{
		private readonly HttpListenerContext _context;
		private readonly byte[] _body;

		public ListenerWorkerRequest(HttpListenerContext context)
			: base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
		{
			_context = context;
			var body = new MemoryStream();
			context.Request.InputStream.CopyTo(body);
			_body = body.ToArray();
		}

		public override string GetUriPath() => _context.Request.Url.AbsolutePath;

		public override string GetFilePath() => GetUriPath();

		public override string GetPathInfo() => "";

		public override string GetFilePathTranslated() => MapPath(GetUriPath());

		public override string GetHttpVerbName() => _context.Request.HttpMethod;

		public override string GetKnownRequestHeader(int index) => _context.Request.Headers[GetKnownRequestHeaderName(index)];

		public override string GetUnknownRequestHeader(string name) => _context.Request.Headers[name];

		public override byte[] GetPreloadedEntityBody() => _body;

		public override bool IsEntireEntityBodyIsPreloaded() => true;

		public override void SendStatus(int statusCode, string statusDescription) => _context.Response.StatusCode = statusCode;

		public override void SendKnownResponseHeader(int index, string value) => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);

		public override void SendUnknownResponseHeader(string name, string value)
		{
			if (name != "Content-Length")
				_context.Response.Headers[name] = value;
		}

		public override void SendResponseFromMemory(byte[] data, int length) => _context.Response.OutputStream.Write(data, 0, length);

		public override void EndOfRequest() => _context.Response.Close();
	}

	/// <summary>
	/// Sign-in stand-in: every request is signed in as one administrator.
	/// </summary>
	public class SignIn : IHttpModule
	{
		public void Init(HttpApplication application)
		{
			application.AuthenticateRequest += (sender, e) => application.Context.User =
				new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("admin"), new[] { "WebAdmins" });
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// One of the site's options classes, for the add-on to override.
	/// </summary>
	[Options]
	public class SiteOptions
	{
		public string Greeting { get; set; } = "Welcome";
		public int PageSize { get; set; } = 10;
		public bool ShowBanner { get; set; } = true;
	}
}
