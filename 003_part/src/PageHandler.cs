/// <summary>
/// Serves files from the application's base directory through HttpListener. RenderRequest and
/// ServeFile first check that the requested path resolves inside the base directory and that the
/// file exists. Files whose extension is in MimeRegistry.PageExtensions are run through
/// obvimex.mainpage().runpage with the query string and the request body. ServeFile streams any
/// other existing file, with a content type looked up by its extension. Paths that fail the check
/// get a fixed text reply.
/// </summary>
internal sealed class PageHandler {
	public PageHandler() {
	}
	/// <summary>
	/// Returns page output as a string instead of writing it. A missing file, an outside path and a
	/// non-page extension all yield the same StringTable text.
	/// </summary>
	public string RenderRequest(System.Net.HttpListenerRequest request, string path) {
		string result = string.Empty;
		bool handled;
		string extension = System.IO.Path.GetExtension(path);
		if (IsWithinBaseDirectory(path) && System.IO.File.Exists(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, path))) {
			handled = false;
			// Equals is ordinal and case-sensitive, so an extension that differs only in case is
			// not treated as a page.
			foreach (string pageExtension in MimeRegistry.PageExtensions) {
				if (pageExtension.Equals(extension)) {
					handled = true;
					result = RunPage(request);
					break;
				}
			}
			if (!handled) {
				result = StringTable.Get(-1171625448);
			}
		} else {
			result = StringTable.Get(-1171625448);
		}
		return result;
	}
	private string RunPage(System.Net.HttpListenerRequest request) {
		// Reads the whole request stream, so the body is consumed here.
		string body = new System.IO.StreamReader(request.InputStream).ReadToEnd();
		string query = request.Url.Query;
		string content = body;
		return new obvimex.mainpage().runpage(query, content);
	}
	public void ServeFile(ref System.Net.HttpListenerContext context, string path) {
		string extension = System.IO.Path.GetExtension(path);
		string file = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, path);
		if (IsWithinBaseDirectory(path) && System.IO.File.Exists(file)) {
			bool handled = false;
			foreach (string pageExtension in MimeRegistry.PageExtensions) {
				if (pageExtension.Equals(extension)) {
					handled = true;
					SendPageResult(ref context, path);
					break;
				}
			}
			if (!handled) {
				// SendFile sets its own status, content type and headers.
				SendFile(ref context, file);
				return;
			}
		} else {
			// An outside or missing path still gets status 200, because WriteTextResponse always
			// sets it.
			WriteTextResponse(ref context, StringTable.Get(-1171625349));
		}
	}
	private static bool IsWithinBaseDirectory(string path) {
		try {
			string baseDirectory = System.IO.Path.GetFullPath(System.AppDomain.CurrentDomain.BaseDirectory);
			// The trailing separator stops a base of "C:\app" from matching "C:\apple\x" by
			// prefix.
			if (!baseDirectory.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
				baseDirectory += System.IO.Path.DirectorySeparatorChar;
			}
			// GetFullPath collapses "..", so "..\x.txt" resolves to the base's parent and fails
			// the prefix test.
			string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, path));
			return fullPath.StartsWith(baseDirectory, System.StringComparison.OrdinalIgnoreCase);
		} catch (System.Exception) {
			return false;
		}
	}
	private void SendFile(ref System.Net.HttpListenerContext context, string path) {
		try {
			System.IO.Stream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			byte[] buffer;
			int read;
			System.DateTime time;
			string contentType;
			// An extension missing from MimeRegistry.MimeTypes falls back to a fixed StringTable
			// content type.
			context.Response.ContentType = MimeRegistry.MimeTypes.TryGetValue(System.IO.Path.GetExtension(path), out contentType) ? contentType : StringTable.Get(-1171625407);
			// The length is set before writing, so exactly stream.Length bytes must follow.
			context.Response.ContentLength64 = stream.Length;
			context.Response.StatusCode = 200;
			System.Net.HttpListenerResponse response = context.Response;
			string dateHeader = StringTable.Get(-1171625312);
			time = System.DateTime.Now;
			response.AddHeader(dateHeader, time.ToString(StringTable.Get(-1171625281)));
			System.Net.HttpListenerResponse fileResponse = context.Response;
			string modifiedHeader = StringTable.Get(-1171625289);
			time = System.IO.File.GetLastWriteTime(path);
			fileResponse.AddHeader(modifiedHeader, time.ToString(StringTable.Get(-1171625281)));
			buffer = new byte[16384];
			// Copies in 16384-byte chunks until Read returns 0.
			while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) {
				context.Response.OutputStream.Write(buffer, 0, read);
			}
			stream.Close();
			context.Response.OutputStream.Flush();
		} catch (System.Exception) {
			// Only the status code reports a failure in opening or copying; no body is written
			// here.
			context.Response.StatusCode = 500;
		}
	}
	private string SendPageResult(ref System.Net.HttpListenerContext context, string path) {
		string result = string.Empty;
		string query = string.Empty;
		string content = string.Empty;
		string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
		query = context.Request.Url.Query;
		content = body;
		object output = null;
		// Only one exact path string runs the page. Any other page-extension path, including one
		// differing in case or separator, gets fixed text.
		if (path.Equals(StringTable.Get(-1171625317))) {
			output = new obvimex.mainpage().runpage(query, content);
		} else {
			output = StringTable.Get(-1171625239);
		}
		context.Response.StatusCode = 200;
		context.Response.ContentType = StringTable.Get(-1171625277);
		context.Response.AddHeader(StringTable.Get(-1171625312), System.DateTime.Now.ToString(StringTable.Get(-1171625281)));
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(output.ToString());
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		context.Response.OutputStream.Flush();
		return result;
	}
	public void WriteTextResponse(ref System.Net.HttpListenerContext context, string text) {
		// Every message gets the same StringTable prefix.
		text = StringTable.Get(-1171625261) + text;
		context.Response.StatusCode = 200;
		context.Response.ContentType = StringTable.Get(-1171625277);
		context.Response.AddHeader(StringTable.Get(-1171625312), System.DateTime.Now.ToString(StringTable.Get(-1171625281)));
		byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		context.Response.OutputStream.Flush();
	}
}
